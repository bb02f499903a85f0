/*
 * Checks that starting the host turns enabled task rows into Quartz jobs keyed by task id, and
 * that the section statistics job counts result pairs of recent finished matches per section. The
 * assembly attribute turns off parallel runs for every test class here, because they share static
 * state such as WechatTenpayClient.Answer.
 */
using Quartz;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task Start_schedules_enabled_task_rows_and_runs_the_job_they_name()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var other = await Seed.SectionAsync(host, "ns37");
            // With Count 3 days, yesterday is inside the window while 30 days ago is outside, so
            // ns4 is ignored.
            var yesterday = Seed.Date(DateTime.Now.AddDays(-1));
            // Reading each pair as play type then outcome, section gets 2 matches: play type 1
            // twice, right once (ns1 has 1, ns2 has 0); play type 2 once with outcome 0; play type
            // 3 once with -1. Neither of the last two is right.
            await Seed.MatchAsync(host, section, "ns1", yesterday, MatcheStatus.完场, result: "[[1,1],[2,0],[3,-1]]");
            await Seed.MatchAsync(host, section, "ns2", yesterday, MatcheStatus.完场, result: "[[1,0]]");
            // An empty result still counts the match: other gets a total of 1 and no play type 1
            // count.
            await Seed.MatchAsync(host, other, "ns3", yesterday, MatcheStatus.完场, result: "[]");
            await Seed.MatchAsync(host, other, "ns4", Seed.Date(DateTime.Now.AddDays(-30)), MatcheStatus.完场, result: "[[1,1]]");
            var jobParam = $"{{\"TenantId\":\"{JobHost.TenantId}\",\"TimeUnit\":\"Day\",\"Count\":3}}";
            var taskId = await host.AddTaskAsync<SectionProbabilityStatisticsJob>(jobParam);
            var disabledId = await host.AddTaskAsync<SectionProbabilityStatisticsJob>(jobParam, Status.禁用);

            var scheduler = await host.StartAsync();
            // The job key is the task id as a string, and its data map carries the raw JobParam
            // and the tenant id.
            var job = await scheduler.GetJobDetail(new JobKey(taskId.ToString()));
            Assert.Equal(typeof(SectionProbabilityStatisticsJob), job.JobType);
            Assert.Equal(jobParam, job.JobDataMap.GetString("JobParam"));
            Assert.Equal(JobHost.TenantId.ToString(), job.JobDataMap.GetString("TenantId"));
            // The disabled row gets no Quartz job.
            Assert.Null(await scheduler.GetJobDetail(new JobKey(disabledId.ToString())));

            await host.RunAsync(taskId);
            var rows = await host.ListAsync<SectionProbabilityStatistics>();
            var first = Assert.Single(rows, x => x.SectionId == section.Id);
            Assert.Equal((2, 2, 1, 1, 0, 1, 0), (first.TotalCount, first.PlayType1Count, first.PlayType1RightCount, first.PlayType2Count, first.PlayType2RightCount, first.PlayType3Count, first.PlayType3RightCount));
            var second = Assert.Single(rows, x => x.SectionId == other.Id);
            Assert.Equal((1, 0), (second.TotalCount, second.PlayType1Count));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("[[1]]")]
        public async Task Statistics_job_counts_a_match_without_a_result_pair_and_gives_it_none(string result)
        {
            // A null result, or a pair missing its outcome, still adds to TotalCount but to no
            // play type, so the row shows 2 matches and play type 1 only from ns1.
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var yesterday = Seed.Date(DateTime.Now.AddDays(-1));
            await Seed.MatchAsync(host, section, "ns1", yesterday, MatcheStatus.完场, result: "[[1,1]]");
            await Seed.MatchAsync(host, section, "ns2", yesterday, MatcheStatus.完场, result: result);

            await host.RunJobAsync<SectionProbabilityStatisticsJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"TimeUnit\":\"Day\",\"Count\":3}}");

            var row = Assert.Single(await host.ListAsync<SectionProbabilityStatistics>());
            Assert.Equal((2, 1, 1), (row.TotalCount, row.PlayType1Count, row.PlayType1RightCount));
        }
    }
}
