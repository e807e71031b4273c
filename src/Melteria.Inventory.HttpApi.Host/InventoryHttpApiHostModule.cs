/*
 * Has no code of its own; its DependsOn list pulls the application, EF Core, masterdata client and
 * MVC modules into the host.
 */
using Melteria.Inventory.EntityFrameworkCore;
using Melteria.Masterdata.Branch;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Melteria.Inventory;

[DependsOn(
    typeof(InventoryApplicationModule),
    typeof(InventoryEntityFrameworkCoreModule),
    typeof(MasterdataHttpApiClientModule),
    typeof(AbpAspNetCoreMvcModule)
)]
public class InventoryHttpApiHostModule : AbpModule
{
}
