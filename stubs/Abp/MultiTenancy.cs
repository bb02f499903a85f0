// Stand-in for Volo.Abp.MultiTenancy and Volo.Abp.Data (not served by any registry): the current
// tenant held in an AsyncLocal, the tenant store read from the "Tenants" section of
// appsettings.json, and the data filter switches for ISoftDelete and IMultiTenant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
        string Name { get; }
        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<TenantConfiguration> Current = new();

        public Guid? Id => Current.Value?.Id;
        public string Name => Current.Value?.Name;

        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = Current.Value;
            Current.Value = id.HasValue ? new TenantConfiguration { Id = id.Value, Name = name } : null;
            return new Restore(() => Current.Value = previous);
        }

        private sealed class Restore(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }

    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public interface ITenantStore
    {
        /// <summary>
        /// ABP's ITenantStore finds a tenant by Guid id or by normalized name and also has
        /// synchronous versions. This stub takes only a nullable Guid, and a null id finds no
        /// tenant.
        /// </summary>
        Task<TenantConfiguration> FindAsync(Guid? id);
    }

    /// <summary>Reads the tenants from the "Tenants" section: [{ "Id": "...", "Name": "..." }].</summary>
    public class ConfigurationTenantStore(IConfiguration configuration) : ITenantStore, ITransientDependency
    {
        public Task<TenantConfiguration> FindAsync(Guid? id)
        {
            var tenants = configuration.GetSection("Tenants").Get<List<TenantConfiguration>>() ?? new();
            return Task.FromResult(tenants.FirstOrDefault(x => x.Id == id));
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        /// <summary>
        /// Only Disable and IsEnabled exist here, whereas ABP's IDataFilter also has Enable.
        /// </summary>
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private static readonly AsyncLocal<HashSet<Type>> Disabled = new();

        public IDisposable Disable<TFilter>() where TFilter : class
        {
            var previous = Disabled.Value;
            Disabled.Value = new HashSet<Type>(previous ?? new HashSet<Type>()) { typeof(TFilter) };
            return new Restore(() => Disabled.Value = previous);
        }

        public bool IsEnabled<TFilter>() where TFilter : class => Disabled.Value?.Contains(typeof(TFilter)) != true;

        private sealed class Restore(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }
}
