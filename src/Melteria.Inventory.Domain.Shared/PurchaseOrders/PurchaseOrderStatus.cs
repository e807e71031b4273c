/*
 * Purchase-order states; their numeric values run implicitly from zero, so reordering the members
 * changes those numbers.
 */
namespace Melteria.Inventory.PurchaseOrders;

public enum PurchaseOrderStatus
{
    Draft,
    PendingApproval,
    Approved,
    Rejected,
    PartiallyReceived,
    Received,
    Closed
}
