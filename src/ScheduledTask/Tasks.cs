/*
 * Scheduled-task rows that TasksSchedulingService reads at startup, together with their own Status
 * enum and EF Core repository. A row is scheduled only when its Status is 启用, JobType names an
 * IJob type in the program's assembly, and Cron passes Quartz's validation.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.ScheduledTask.BackGroundTask
{
    /// <summary>
    /// 任务状态
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Separate from QuaviNia.XTime.Enum.Status; the scheduler compares rows against 启用 from
        /// this enum.
        /// </summary>
        禁用 = 0,
        启用 = 1
    }

    /// <summary>
    /// 定时任务：JobType 为任务类的完整类型名，Cron 为触发表达式，JobParam 为任务参数(JSON)
    /// </summary>
    public class Tasks : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string JobType { get; protected set; }
        public virtual string Cron { get; protected set; }
        public virtual string JobParam { get; protected set; }
        public virtual Status Status { get; protected set; }

        protected Tasks()
        {
        }

        /// <summary>
        /// Unlike the other entities here, the tenant is set by the constructor; a null tenantId
        /// gives a task whose job receives an empty TenantId.
        /// </summary>
        public Tasks(Guid id, string name, string jobType, string cron, string jobParam, Status status, Guid? tenantId) : base(id)
        {
            Name = name;
            JobType = jobType;
            Cron = cron;
            JobParam = jobParam;
            Status = status;
            TenantId = tenantId;
        }
    }

    public interface ITasksRepository : IRepository<Tasks, Guid>
    {
    }

    public class EfCoreTasksRepository : EfCoreRepository<SportAnalyseDbContext, Tasks, Guid>, ITasksRepository
    {
        public EfCoreTasksRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
