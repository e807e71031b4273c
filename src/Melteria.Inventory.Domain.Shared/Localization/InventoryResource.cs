/*
 * Empty marker type that names the inventory localization resource.
 */
namespace Melteria.Inventory.Localization;

public class InventoryResource
{
}
