// Stand-in for ABP's application service base (Volo.Abp.Ddd.Application) and its empty modules
// (DDD application, AutoMapper, FluentValidation): only the members this project calls.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService
    {
    }

    public abstract class ApplicationService : IApplicationService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected Type LocalizationResource { get; set; }

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected UnitOfWork CurrentUnitOfWork => LazyServiceProvider.LazyGetRequiredService<UnitOfWork>();

        protected IStringLocalizer L => JsonStringLocalizer.For(LocalizationResource);
    }
}

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
    }

    public class AbpAutoMapperOptions
    {
        /// <summary>
        /// This does nothing in this stub, so no mapping profiles are registered; ABP's AddMaps
        /// scans the module's assembly for AutoMapper profiles.
        /// </summary>
        public void AddMaps<TModule>(bool validate = false)
        {
        }
    }

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>
        /// Returns the services unchanged; ABP registers an AutoMapper-based object mapper for
        /// TContext here.
        /// </summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services) => services;
    }
}

namespace Volo.Abp.FluentValidation
{
    public class AbpFluentValidationModule : AbpModule
    {
    }
}
