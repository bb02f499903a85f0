// Stand-in for Volo.Abp.Ddd.Domain's repositories and Volo.Abp.EntityFrameworkCore (not served by
// any registry): IRepository over EF Core, a DbContext base that filters soft-deleted rows and
// rows of another tenant, and fills TenantId and CreationTime on insert. Every write is saved at
// once, whatever its autoSave argument. A predicate EF cannot translate is run in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Domain.Repositories
{
    /// <summary>
    /// Only these members exist in this stub, whereas ABP's IRepository also offers GetAsync,
    /// FindAsync, GetCountAsync, DeleteManyAsync and others.
    /// </summary>
    public interface IRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<IQueryable<TEntity>> GetQueryableAsync();
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public abstract class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext
        where TEntity : Entity<TKey>
    {
        protected EfCoreRepository(TDbContext dbContext)
        {
            DbContext = dbContext;
        }

        protected TDbContext DbContext { get; }

        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
            => QueryAsync(predicate, q => q.ToListAsync(cancellationToken), q => q.ToList());

        /// <summary>
        /// includeDetails is ignored in this stub, whereas ABP's EF Core repository loads the
        /// entity's configured details when it is true.
        /// </summary>
        public Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => DbSet.ToListAsync(cancellationToken);

        public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
            => QueryAsync(predicate, q => q.FirstOrDefaultAsync(cancellationToken), q => q.FirstOrDefault());

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.Add(entity);
            await DbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.AddRange(entities);
            await DbContext.SaveChangesAsync(cancellationToken);
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached)
            {
                DbSet.Update(entity);
            }
            await DbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities.Where(x => DbContext.Entry(x).State == EntityState.Detached))
            {
                DbSet.Update(entity);
            }
            await DbContext.SaveChangesAsync(cancellationToken);
        }

        public async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await DbSet.FirstOrDefaultAsync(x => x.Id.Equals(id), cancellationToken);
            if (entity == null)
            {
                return;
            }
            DbSet.Remove(entity);
            await DbContext.SaveChangesAsync(cancellationToken);
        }

        public async Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            await DbSet.Where(predicate).ExecuteDeleteAsync(cancellationToken);
        }

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        private async Task<T> QueryAsync<T>(Expression<Func<TEntity, bool>> predicate, Func<IQueryable<TEntity>, Task<T>> translated, Func<IEnumerable<TEntity>, T> inMemory)
        {
            try
            {
                return await translated(DbSet.Where(predicate));
            }
            catch (InvalidOperationException e) when (e.Message.Contains("could not be translated"))
            {
                // ABP's repository has no such fallback and lets the translation error reach the
                // caller. In this stub, the whole table, still passed through the context's query
                // filters, is read into memory and filtered there.
                return inMemory(DbSet.AsEnumerable().Where(predicate.Compile()));
            }
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    /// <summary>
    /// Maps every non-abstract Entity&lt;Guid&gt; subclass of the derived context's assembly (table =
    /// class name), filters soft-deleted rows and other tenants' rows unless IDataFilter disables
    /// the filter, and applies the audit concepts on save.
    /// </summary>
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
            var services = options.FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider;
            CurrentTenant = services?.GetService<ICurrentTenant>();
            DataFilter = services?.GetService<IDataFilter>();
        }

        public ICurrentTenant CurrentTenant { get; }

        public IDataFilter DataFilter { get; }

        protected bool IsSoftDeleteFilterEnabled => DataFilter?.IsEnabled<ISoftDelete>() ?? true;

        protected bool IsMultiTenantFilterEnabled => DataFilter?.IsEnabled<IMultiTenant>() ?? true;

        protected Guid? CurrentTenantId => CurrentTenant?.Id;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            var configure = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureEntity), BindingFlags.NonPublic | BindingFlags.Instance);
            // ABP's AbpDbContext does not scan the assembly. It maps only the entities that the
            // context declares as DbSet, configures in OnModelCreating or reaches by navigation.
            foreach (var type in GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(Entity<Guid>).IsAssignableFrom(t)))
            {
                configure.MakeGenericMethod(type).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureEntity<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            var builder = modelBuilder.Entity<TEntity>().ToTable(typeof(TEntity).Name);
            var softDelete = typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity));
            var multiTenant = typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity));
            if (softDelete && multiTenant)
            {
                builder.HasQueryFilter(e => (!IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted"))
                    && (!IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId));
            }
            else if (softDelete)
            {
                builder.HasQueryFilter(e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted"));
            }
            else if (multiTenant)
            {
                builder.HasQueryFilter(e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId);
            }
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        private void ApplyAbpConcepts()
        {
            // Only times and TenantId are set in this stub. ABP's context also fills CreatorId,
            // LastModifierId and DeleterId from the current user, renews ConcurrencyStamp, and
            // takes the time from its clock service rather than DateTime.Now.
            var now = DateTime.Now;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                var properties = entry.Metadata.GetProperties().Select(x => x.Name).ToHashSet();
                switch (entry.State)
                {
                    case EntityState.Added:
                        if (entry.Entity is IMultiTenant { TenantId: null } && CurrentTenantId.HasValue)
                        {
                            entry.Property("TenantId").CurrentValue = CurrentTenantId;
                        }
                        if (properties.Contains("CreationTime") && (DateTime)entry.Property("CreationTime").CurrentValue == default)
                        {
                            entry.Property("CreationTime").CurrentValue = now;
                        }
                        break;
                    case EntityState.Modified when properties.Contains("LastModificationTime"):
                        entry.Property("LastModificationTime").CurrentValue = now;
                        break;
                    case EntityState.Deleted when entry.Entity is ISoftDelete:
                        entry.State = EntityState.Modified;
                        entry.Property("IsDeleted").CurrentValue = true;
                        entry.Property("DeletionTime").CurrentValue = now;
                        break;
                }
            }
        }
    }
}

namespace Volo.Abp
{
    using Volo.Abp.Modularity;

    /// <summary>Registers the stand-ins of this assembly by ABP's conventions.</summary>
    public class AbpStubsModule : AbpModule
    {
    }
}
