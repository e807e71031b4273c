/*
 * Arguments for creating a purchase order header; lines are not part of it.
 */
namespace Melteria.Inventory.Args.PurchaseOrders;

public class CreatePurchaseOrderArgs
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid SupplierId { get; set; }
    public string Notes { get; set; }
}
