// Stand-in for Volo.Abp.Uow (not served by any registry): a unit of work here is only a scope.
// Every repository write is saved at once, so nothing depends on a unit of work being completed.
using System;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow
{
    public class AbpUnitOfWorkOptions
    {
    }

    public interface IUnitOfWork : IDisposable
    {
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
            public void Dispose()
            {
            }
        }
    }
}
