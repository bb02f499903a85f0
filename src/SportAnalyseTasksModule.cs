/*
 * At startup, registers a SQLite SportAnalyseDbContext from the "Default" connection string, every
 * concrete IJob class in this assembly, Quartz with its hosted service, and TasksSchedulingService
 * as a hosted service.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    /// <summary>
    /// 运动分析定时任务模块：the database, Quartz and every job class of this program.
    /// </summary>
    [DependsOn(typeof(AbpStubsModule))]
    public class SportAnalyseTasksModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            context.Services.AddDbContext<SportAnalyseDbContext>(options => options.UseSqlite(configuration.GetConnectionString("Default")));
            // Each job is registered as transient under its own type, so the container builds a
            // fresh instance with its constructor dependencies each time one is requested. Job
            // classes in other assemblies are not picked up.
            foreach (var jobType in typeof(SportAnalyseTasksModule).Assembly.GetTypes().Where(t => typeof(IJob).IsAssignableFrom(t) && !t.IsAbstract))
            {
                context.Services.AddTransient(jobType);
            }
            context.Services.AddQuartz();
            // Host shutdown waits for running jobs to finish.
            context.Services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
            context.Services.AddHostedService<TasksSchedulingService>();
        }
    }
}
