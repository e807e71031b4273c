/*
 * Configures the inventory application layer as an ABP module. The DependsOn list makes the listed
 * modules load before this one. ConfigureServices registers AutoMapper with the profiles in this
 * assembly and sets a process-wide ceiling on page size from configuration.
 */
using Melteria.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Application.Dtos;
using Volo.Abp.AutoMapper;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.FluentValidation;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using NotificationsModule = Dignite.Abp.Notifications.DigniteAbpNotificationsModule;

namespace Melteria.Inventory;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(InventoryDomainModule),
    typeof(InventoryApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpFluentValidationModule),
    typeof(AbpIdentityApplicationContractsModule),
    typeof(NotificationsModule)
)]
public class InventoryApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<InventoryApplicationModule>();

        // With validate set to true, the mapping profiles in this assembly are checked when the
        // module starts, so a map that does not fit is reported at startup rather than on first
        // use.
        Configure<AbpAutoMapperOptions>(options => { options.AddMaps<InventoryApplicationModule>(validate: true); });

        // MaxMaxResultCount is static, so this setting applies to every LimitedResultRequestDto in
        // the process. When the key is missing it falls back to 1000, and a request asking for
        // 1500 results then fails validation.
        LimitedResultRequestDto.MaxMaxResultCount = context.Services.GetConfiguration().GetValue<int>("MaxMaxResultCount", 1000);
    }
}
