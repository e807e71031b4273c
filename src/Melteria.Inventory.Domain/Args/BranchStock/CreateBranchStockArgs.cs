/*
 * Input for creating a branch stock record: the branch's id and its name.
 */
namespace Melteria.Inventory.Args.BranchStock;

public class CreateBranchStockArgs
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
}
