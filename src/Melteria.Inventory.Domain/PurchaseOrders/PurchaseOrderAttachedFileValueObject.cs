/*
 * Records the id and name of a file attached to a purchase order. Fields are set only by Create,
 * because the setters are private and the constructor is hidden.
 */
namespace Melteria.Inventory.PurchaseOrders;

public class PurchaseOrderAttachedFileValueObject
{
    public Guid PurchaseOrderId { get; private set; }
    public Guid FileId { get; private set; }
    public string FileName { get; private set; }

    private PurchaseOrderAttachedFileValueObject()
    {
    }

    public static PurchaseOrderAttachedFileValueObject Create(Guid purchaseOrderId, Guid fileId, string fileName) => new()
    {
        PurchaseOrderId = purchaseOrderId,
        FileId = fileId,
        FileName = fileName
    };
}
