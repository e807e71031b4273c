/*
 * Empty ABP module class for the inventory application contracts assembly.
 */
using Volo.Abp.Modularity;

namespace Melteria.Inventory;

public class InventoryApplicationContractsModule : AbpModule
{
}
