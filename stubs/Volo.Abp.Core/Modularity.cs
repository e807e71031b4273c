// Stand-in for ABP's module system (Volo.Abp.Core): modules loaded along [DependsOn], each module
// assembly's ITransientDependency classes and application services registered by convention.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.Modularity
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
    {
        public Type[] DependedTypes { get; } = dependedTypes;
    }

    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    public class ApplicationInitializationContext(IApplicationBuilder app)
    {
        public IServiceProvider ServiceProvider => app.ApplicationServices;

        public IApplicationBuilder GetApplicationBuilder() => app;
    }

    /// <summary>
    /// Only ConfigureServices and OnApplicationInitialization exist and are run here; ABP's
    /// AbpModule also has pre- and post-configuration, pre- and post-initialization and shutdown
    /// stages, which this stub neither declares nor calls.
    /// </summary>
    public abstract class AbpModule
    {
        internal ServiceConfigurationContext ServiceConfigurationContext { get; set; }

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        public virtual void OnApplicationInitialization(ApplicationInitializationContext context)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
            => ServiceConfigurationContext.Services.Configure(configureOptions);
    }

    public sealed class AbpModuleList(List<AbpModule> modules)
    {
        public IReadOnlyList<AbpModule> Modules { get; } = modules;

        public IEnumerable<Assembly> Assemblies => Modules.Select(m => m.GetType().Assembly).Distinct();
    }

    internal sealed class ConfigurationHolder(IConfiguration configuration)
    {
        public IConfiguration Configuration { get; } = configuration;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionConfigurationExtensions
    {
        public static IConfiguration GetConfiguration(this IServiceCollection services)
            => services.Select(d => d.ImplementationInstance).OfType<ConfigurationHolder>().Single().Configuration;

        public static AbpModuleList GetAbpModules(this IServiceCollection services)
            => services.Select(d => d.ImplementationInstance).OfType<AbpModuleList>().Single();
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpApplicationExtensions
    {
        public static Task AddApplicationAsync<TStartupModule>(this WebApplicationBuilder builder)
            where TStartupModule : AbpModule
        {
            var modules = new List<AbpModule>();
            AddModule(typeof(TStartupModule), modules);
            var services = builder.Services;
            var moduleList = new AbpModuleList(modules);
            services.AddSingleton(moduleList);
            services.AddSingleton(new ConfigurationHolder(builder.Configuration));
            services.AddHttpContextAccessor();
            services.AddSingleton<IClock, Clock>();
            services.AddSingleton<IGuidGenerator, GuidGenerator>();
            services.AddSingleton<ICurrentTenant, CurrentTenant>();
            services.AddSingleton<ICurrentUser, CurrentUser>();
            services.AddDistributedMemoryCache();
            services.AddSingleton(typeof(Volo.Abp.Caching.IDistributedCache<>), typeof(Volo.Abp.Caching.DistributedCache<>));

            foreach (var assembly in moduleList.Assemblies)
                RegisterConventionally(services, assembly);

            var context = new ServiceConfigurationContext(services);
            foreach (var module in modules)
            {
                module.ServiceConfigurationContext = context;
                module.ConfigureServices(context);
            }

            return Task.CompletedTask;
        }

        public static Task InitializeApplicationAsync(this IApplicationBuilder app)
        {
            var context = new ApplicationInitializationContext(app);
            foreach (var module in app.ApplicationServices.GetRequiredService<AbpModuleList>().Modules)
                module.OnApplicationInitialization(context);
            return Task.CompletedTask;
        }

        private static void AddModule(Type moduleType, List<AbpModule> modules)
        {
            if (modules.Any(m => m.GetType() == moduleType))
                return;
            foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
                AddModule(dependency, modules);
            modules.Add((AbpModule)Activator.CreateInstance(moduleType));
        }

        private static void RegisterConventionally(IServiceCollection services, Assembly assembly)
        {
            // Only ApplicationService subclasses and ITransientDependency classes are registered,
            // both as transient; ABP's conventions also register ISingletonDependency and
            // IScopedDependency classes with their own lifetimes.
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                if (typeof(ApplicationService).IsAssignableFrom(type))
                {
                    services.AddTransient(type, sp =>
                    {
                        var service = (ApplicationService)ActivatorUtilities.CreateInstance(sp, type);
                        service.LazyServiceProvider = new AbpLazyServiceProvider(sp);
                        return service;
                    });
                }
                else if (typeof(ITransientDependency).IsAssignableFrom(type))
                {
                    services.AddTransient(type);
                }
                else
                {
                    continue;
                }

                // Every other interface of the class is exposed and resolves to the same transient
                // registration; ABP by default exposes only the class and the interfaces that
                // match its name, such as IBookAppService for BookAppService.
                foreach (var serviceInterface in type.GetInterfaces().Where(i => i != typeof(ITransientDependency) && i != typeof(IApplicationService)))
                    services.AddTransient(serviceInterface, sp => sp.GetRequiredService(type));
            }
        }
    }
}
