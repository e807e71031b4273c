/*
 * Holds a supplier's details and its attached files. Create sets only the Id itself and passes
 * every other field through Update, so creating and editing share one assignment path with no
 * validation. Attachments are added as given and removed by file id.
 */
using Melteria.Inventory.Args.Suppliers;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.Suppliers;

public class SupplierEntity : CreationAuditedAggregateRoot<Guid>
{
    private readonly List<SupplierAttachedFileValueObject> _attachments = new();

    public string Name { get; private set; }
    public string ContactPerson { get; private set; }
    public string Phone { get; private set; }
    public string Email { get; private set; }
    public string Address { get; private set; }
    public decimal DefaultPrice { get; private set; }
    public int LeadTimeDays { get; private set; }
    public string PaymentTerms { get; private set; }
    public bool IsActive { get; private set; }
    public IReadOnlyCollection<SupplierAttachedFileValueObject> Attachments => _attachments;

    private SupplierEntity()
    {
    }

    public static SupplierEntity Create(CreateSupplierArgs args)
    {
        var entity = new SupplierEntity { Id = args.Id };
        entity.Update(args.Name, args.ContactPerson, args.Phone, args.Email, args.Address,
            args.DefaultPrice, args.LeadTimeDays, args.PaymentTerms, args.IsActive);
        return entity;
    }

    /// <summary>
    /// Replaces all nine fields at once, so a caller changing one field must pass the current
    /// values of the rest; null strings and any numbers are accepted.
    /// </summary>
    public void Update(string name, string contactPerson, string phone, string email, string address,
        decimal defaultPrice, int leadTimeDays, string paymentTerms, bool isActive)
    {
        Name = name;
        ContactPerson = contactPerson;
        Phone = phone;
        Email = email;
        Address = address;
        DefaultPrice = defaultPrice;
        LeadTimeDays = leadTimeDays;
        PaymentTerms = paymentTerms;
        IsActive = isActive;
    }

    public void AddAttachment(SupplierAttachedFileValueObject attachment) => _attachments.Add(attachment);

    /// <summary>
    /// Removes every attachment with that FileId; an id that is not present changes nothing.
    /// </summary>
    public void RemoveAttachment(Guid fileId) => _attachments.RemoveAll(x => x.FileId == fileId);
}
