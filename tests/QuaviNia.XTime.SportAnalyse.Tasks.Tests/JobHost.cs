/*
 * Wraps the program's own host, built by Program.BuildHostAsync, so that jobs run in tests as they
 * do in the program. A single sites server is started once per process behind a lock and shared by
 * every JobHost through the REMOTE_SITES_BASE variable. Each instance gets its own SQLite file,
 * which is deleted on dispose. Calls must follow this order: add Tasks rows first, then start the
 * host, which schedules them. RunAsync then triggers a row by its Id and waits until the job
 * listener reports that the job has run.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    /// <summary>
    /// The program's own host (Program.BuildHostAsync) on a temporary SQLite file, with the sites
    /// stand-in started in-process and REMOTE_SITES_BASE pointing at it. Jobs run through Quartz as
    /// the start schedules them: a Tasks row, then a trigger of its JobKey.
    /// </summary>
    public sealed class JobHost : IAsyncDisposable
    {
        /// <summary>
        /// This is the tenant used for scopes, seeded Tasks rows and job params whenever a caller
        /// passes no tenant.
        /// </summary>
        public static readonly Guid TenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        /// <summary>
        /// Serialises the one-time start of the shared sites server, because tests may create hosts
        /// in parallel.
        /// </summary>
        private static readonly SemaphoreSlim SitesLock = new(1, 1);
        /// <summary>
        /// This field is static, so every JobHost reuses one server, and DisposeAsync does not stop
        /// it.
        /// </summary>
        private static WebApplication _sites;
        /// <summary>
        /// A unique file per instance keeps parallel tests from sharing a database.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"sportanalyse-test-{Guid.NewGuid():N}.db");
        /// <summary>
        /// Maps a Tasks row Id, in string form, to the completion that Listener sets once that job
        /// has run.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource> _runs = new();
        private bool _started;
        public IHost Host { get; private set; }

        public static async Task<JobHost> CreateAsync()
        {
            await SitesLock.WaitAsync();
            try
            {
                if (_sites == null)
                {
                    var dir = new DirectoryInfo(AppContext.BaseDirectory);
                    while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "Sites", "pages"))) dir = dir.Parent;
                    // Port 0 lets the OS choose a free port; the actual address is then read back
                    // from Urls.
                    _sites = await Sites.SitesServer.StartAsync("http://127.0.0.1:0", Path.Combine(dir.FullName, "stubs", "Sites", "pages"));
                    // The variable is set process-wide before any program host is built, so every
                    // host reads the server's address.
                    Environment.SetEnvironmentVariable("REMOTE_SITES_BASE", _sites.Urls.First());
                }
            }
            finally
            {
                // The lock is released in finally, so a failed start does not block other tests
                // waiting in CreateAsync.
                SitesLock.Release();
            }
            var jobHost = new JobHost();
            // The connection string is overridden to point at this instance's file. Pooling=false
            // keeps no pooled connection holding the file open, so File.Delete in DisposeAsync can
            // remove it.
            jobHost.Host = await Program.BuildHostAsync(Array.Empty<string>(), b => b.Configuration["ConnectionStrings:Default"] = $"Data Source={jobHost._dbPath};Pooling=false");
            Quartz.Logging.LogContext.SetCurrentLogProvider(jobHost.Host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()); // Quartz keeps the first host's (disposed) factory otherwise
            return jobHost;
        }

        /// <summary>Runs <paramref name="action"/> in a scope of the program's container, as the tenant.</summary>
        public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action, Guid? tenantId = null)
        {
            // The tenant change is disposed before the scope, so the tenant reverts and the scoped
            // services are released after each action.
            using var scope = Host.Services.CreateScope();
            using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(tenantId ?? TenantId))
            {
                return await action(scope.ServiceProvider);
            }
        }

        /// <summary>
        /// A non-generic overload that wraps the action and returns a dummy 0.
        /// </summary>
        public Task InScopeAsync(Func<IServiceProvider, Task> action, Guid? tenantId = null) => InScopeAsync(async sp => { await action(sp); return 0; }, tenantId);

        public Task<List<TEntity>> ListAsync<TEntity>(Guid? tenantId = null) where TEntity : class
            => InScopeAsync(sp => Task.FromResult(sp.GetRequiredService<SportAnalyseDbContext>().Set<TEntity>().ToList()), tenantId);

        /// <summary>
        /// Adds all the entities in one scope and saves them in a single SaveChangesAsync.
        /// </summary>
        public Task SeedAsync(params object[] entities) => InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<SportAnalyseDbContext>();
            db.AddRange(entities);
            await db.SaveChangesAsync();
        });

        /// <summary>Adds an enabled Tasks row for <typeparamref name="TJob"/> (cron far away), returns its Id.</summary>
        public async Task<Guid> AddTaskAsync<TJob>(string jobParam = "", Status status = Status.启用, Guid? tenantId = null) where TJob : IJob
        {
            // The job is named by its type name and full type name. Its cron lies far in the
            // future, so in a test only RunAsync's manual trigger fires it.
            var task = new QuaviNia.XTime.ScheduledTask.BackGroundTask.Tasks(Guid.NewGuid(), typeof(TJob).Name, typeof(TJob).FullName, "0 0 0 1 1 ? 2099", jobParam, status, tenantId ?? TenantId);
            await SeedAsync(task);
            return task.Id;
        }

        /// <summary>Starts the host (the start schedules the Tasks rows), unless it already runs.</summary>
        public async Task<IScheduler> StartAsync()
        {
            // The scheduler is taken from the factory before the host starts and is returned on
            // every call.
            var scheduler = await Host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            if (!_started)
            {
                _started = true;
                await Host.StartAsync();
                // The listener is added after the host has started. RunAsync triggers jobs only
                // after this point, so every run it waits for is seen.
                scheduler.ListenerManager.AddJobListener(new Listener(_runs));
            }
            return scheduler;
        }

        /// <summary>Fires the scheduled job of the Tasks row now and waits until it has run.</summary>
        public async Task RunAsync(Guid taskId, int timeoutSeconds = 120)
        {
            var scheduler = await StartAsync();
            // The completion is registered before the trigger, so the listener cannot finish
            // before the entry exists. The asynchronous continuations keep the test code off the
            // Quartz worker thread.
            var done = _runs.GetOrAdd(taskId.ToString(), _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
            // This relies on the start step naming each job after its Tasks row Id.
            await scheduler.TriggerJob(new JobKey(taskId.ToString()));
            // Throws TimeoutException if the job has not reported within the timeout. A job that
            // fails still counts as run, because Listener ignores jobException.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds));
            // Removing the entry lets a later RunAsync of the same row wait on a fresh completion.
            _runs.TryRemove(taskId.ToString(), out _);
        }

        /// <summary>Adds a Tasks row for <typeparamref name="TJob"/> and runs it once.</summary>
        public async Task<Guid> RunJobAsync<TJob>(string jobParam = "", int timeoutSeconds = 120) where TJob : IJob
        {
            if (_started)
            {
                throw new InvalidOperationException("Tasks rows are read at start: add them before the first run.");
            }
            // The row has to exist before StartAsync, because RunAsync starts the host and the
            // start is the only point where rows are scheduled.
            var taskId = await AddTaskAsync<TJob>(jobParam);
            await RunAsync(taskId, timeoutSeconds);
            return taskId;
        }

        public async ValueTask DisposeAsync()
        {
            // Stops and disposes the host before deleting its database file. The shared sites
            // server keeps running.
            await Host.StopAsync();
            Host.Dispose();
            File.Delete(_dbPath);
        }

        /// <summary>
        /// Reports finished job runs to the completions registered by RunAsync.
        /// </summary>
        private sealed class Listener(ConcurrentDictionary<string, TaskCompletionSource> runs) : IJobListener
        {
            public string Name => "tests";
            public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

            public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
            {
                // Jobs with no registered completion are ignored. TrySetResult tolerates a second
                // report of the same run.
                if (runs.TryGetValue(context.JobDetail.Key.Name, out var done)) done.TrySetResult();
                return Task.CompletedTask;
            }
        }
    }
}
