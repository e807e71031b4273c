/*
 * Input for creating one consumable's per-branch settings: minimum stock threshold and whether the
 * branch carries it.
 */
namespace Melteria.Inventory.Args.BranchConsumables;

public class CreateBranchConsumableArgs
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal MinThreshold { get; set; }
    public bool IsCarried { get; set; }
}
