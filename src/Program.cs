/*
 * Starts the scheduled-task host. It builds an ABP-enabled generic host, makes sure the database
 * exists, initialises the modules and then runs. On start, TasksSchedulingService reads the
 * enabled Tasks rows of every tenant. It registers each row with Quartz as a job plus a cron
 * trigger.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;

namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            using var host = await BuildHostAsync(args);
            await host.RunAsync();
        }

        /// <summary>
        /// Builds the host with this program's ABP module, creates the database schema and
        /// initialises the modules; the tests build the same host.
        /// </summary>
        public static async Task<IHost> BuildHostAsync(string[] args, Action<HostApplicationBuilder> configure = null)
        {
            // The content root is the build output folder, so appsettings files are found there
            // whatever the working directory is.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // This runs before the module is added, so callers such as tests can change
            // configuration or services that the modules will then see.
            configure?.Invoke(builder);
            await builder.Services.AddApplicationAsync<SportAnalyseTasksModule>();
            var host = builder.Build();
            using (var scope = host.Services.CreateScope())
            {
                // The DbContext is scoped, hence the temporary scope. EnsureCreated builds the
                // schema only when the database does not exist and leaves an existing database
                // untouched.
                await scope.ServiceProvider.GetRequiredService<SportAnalyseDbContext>().Database.EnsureCreatedAsync();
            }
            // Module initialisation has to follow Build and the schema step; the host returned
            // here is ready to run.
            await host.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(host.Services);
            return host;
        }
    }

    /// <summary>
    /// 启动时读取所有启用的任务：schedules every enabled Tasks row as the job class it names, with
    /// JobKey name = the row's Id, JobDataMap "JobParam" and "TenantId", and the row's cron.
    /// </summary>
    public class TasksSchedulingService(IServiceProvider serviceProvider, ISchedulerFactory schedulerFactory, ILogger<TasksSchedulingService> logger) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var scheduler = await schedulerFactory.GetScheduler(cancellationToken);
            using var scope = serviceProvider.CreateScope();
            // The tenant filter is turned off so that tasks of all tenants, and tasks with no
            // tenant, come back in one query; each job carries its tenant in its JobDataMap
            // instead.
            using (scope.ServiceProvider.GetRequiredService<IDataFilter>().Disable<IMultiTenant>())
            {
                var tasks = await scope.ServiceProvider.GetRequiredService<ITasksRepository>().GetListAsync(x => x.Status == Status.启用, cancellationToken: cancellationToken);
                foreach (var task in tasks)
                {
                    // Only types in Program's own assembly, looked up by full name, can be
                    // scheduled; a name from any other assembly resolves to null and the row is
                    // skipped.
                    var jobType = typeof(Program).Assembly.GetType(task.JobType);
                    if (jobType == null || !typeof(IJob).IsAssignableFrom(jobType) || !CronExpression.IsValidExpression(task.Cron))
                    {
                        logger.LogWarning($"-----任务{task.Id}的类型{task.JobType}或Cron {task.Cron}无效，未调度");
                        continue;
                    }
                    // The job and the trigger both take the row Id as name, so each row becomes
                    // one job. Null values are stored as empty strings, so a task with no tenant
                    // arrives with TenantId "".
                    var job = JobBuilder.Create(jobType)
                        .WithIdentity(task.Id.ToString())
                        .UsingJobData("JobParam", task.JobParam ?? string.Empty)
                        .UsingJobData("TenantId", task.TenantId?.ToString() ?? string.Empty)
                        .Build();
                    var trigger = TriggerBuilder.Create().WithIdentity(task.Id.ToString()).WithCronSchedule(task.Cron).Build();
                    await scheduler.ScheduleJob(job, trigger, cancellationToken);
                    logger.LogInformation($"-----已调度任务 {task.Name} ({task.JobType}) Id={task.Id} Cron={task.Cron}");
                }
            }
        }

        /// <summary>
        /// Nothing is undone on stop; jobs are not unscheduled here.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
