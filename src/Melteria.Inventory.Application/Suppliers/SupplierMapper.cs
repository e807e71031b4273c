/*
 * Maps supplier entities to DTOs by hand, field by field, with no AutoMapper profile involved. The
 * list overload calls the single-entity mapping once for each element.
 */
namespace Melteria.Inventory.Suppliers;

public static class SupplierMapper
{
    /// <summary>
    /// Attachments are copied into a new list of FileId and FileName pairs, so the DTO holds no
    /// deferred query over the entity. A null Attachments collection throws when Select is called.
    /// </summary>
    public static SupplierDto ToDto(SupplierEntity e) => new()
    {
        Id                = e.Id,
        Name              = e.Name,
        ContactPerson     = e.ContactPerson,
        Phone             = e.Phone,
        Email             = e.Email,
        Address           = e.Address,
        DefaultPrice      = e.DefaultPrice,
        LeadTimeDays      = e.LeadTimeDays,
        PaymentTerms      = e.PaymentTerms,
        IsActive          = e.IsActive,
        Attachments       = e.Attachments.Select(a => new SupplierAttachmentDto
                              {
                                  FileId   = a.FileId,
                                  FileName = a.FileName,
                              }).ToList(),
    };

    /// <summary>
    /// The output keeps the order of the input, and an empty sequence gives an empty list.
    /// </summary>
    public static List<SupplierDto> ToDto(IEnumerable<SupplierEntity> list) =>
        list.Select(ToDto).ToList();
}
