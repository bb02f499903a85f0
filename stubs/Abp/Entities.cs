// Stand-in for Volo.Abp.Ddd.Domain (not served by any registry): the entity bases and the
// soft-delete marker the product's entities use.
using System;

namespace Volo.Abp
{
    public interface ISoftDelete
    {
        bool IsDeleted { get; }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class FullAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, ISoftDelete
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }

        protected FullAuditedAggregateRoot()
        {
        }

        protected FullAuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Domain.Services
{
    using Volo.Abp.DependencyInjection;

    public abstract class DomainService : ITransientDependency
    {
    }
}

namespace Volo.Abp.Application.Services
{
    using Volo.Abp.DependencyInjection;

    public interface IApplicationService
    {
    }

    /// <summary>
    /// Empty in this stub, unlike ABP's ApplicationService, which supplies helpers such as
    /// ObjectMapper, CurrentUser, CurrentTenant and Logger.
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
    }
}
