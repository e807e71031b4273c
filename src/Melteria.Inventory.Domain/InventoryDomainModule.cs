using Volo.Abp.Modularity;

namespace Melteria.Inventory;

/// <summary>
/// Empty ABP module class for the inventory domain assembly.
/// </summary>
public class InventoryDomainModule : AbpModule
{
}
