// Stand-in for Volo.Abp.Uow (not served by any registry): a unit of work here is only a scope.
// Every repository write is saved at once, so completing a unit of work has nothing left to save.
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow
{
    public class AbpUnitOfWorkOptions
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkEnabled
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public class UnitOfWorkManager : ISingletonDependency
    {
        public IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false) => new UnitOfWork();

        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false) => new UnitOfWork();

        private sealed class UnitOfWork : IUnitOfWork
        {
            public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

            public void Dispose()
            {
            }
        }
    }
}
