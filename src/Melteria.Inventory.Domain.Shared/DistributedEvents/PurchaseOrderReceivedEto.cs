/*
 * Event data describing a purchase-order receipt: the order, branch, supplier id and name, an
 * amount, a reference string, the receipt date and the tenant.
 */
namespace Melteria.Inventory.DistributedEvents;

public class PurchaseOrderReceivedEto
{
    public Guid? TenantId { get; set; }

    public Guid PurchaseOrderId { get; set; }

    public Guid BranchId { get; set; }

    public Guid SupplierId { get; set; }

    public string SupplierName { get; set; }

    public decimal Amount { get; set; }

    public string ReferenceId { get; set; }

    public DateTime ReceiptDate { get; set; }
}
