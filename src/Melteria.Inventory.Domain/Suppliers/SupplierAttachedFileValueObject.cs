/*
 * A file reference owned by a supplier; InventoryDbContext maps SupplierId as the foreign key to
 * the owning supplier, so it must match that supplier's Id.
 */
namespace Melteria.Inventory.Suppliers;

public class SupplierAttachedFileValueObject
{
    public Guid SupplierId { get; private set; }
    public Guid FileId { get; private set; }
    public string FileName { get; private set; }

    private SupplierAttachedFileValueObject()
    {
    }

    public static SupplierAttachedFileValueObject Create(Guid supplierId, Guid fileId, string fileName) => new()
    {
        SupplierId = supplierId,
        FileId = fileId,
        FileName = fileName
    };
}
