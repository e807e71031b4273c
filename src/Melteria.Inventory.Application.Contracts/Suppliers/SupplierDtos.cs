/*
 * Shapes for suppliers: contact details, a default price, lead time in days, payment terms and an
 * active flag, with attachments referenced by file id and name. The list filter adds text and an
 * optional active-only switch, and the create/update input defaults IsActive to true.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.Suppliers;

public class SupplierDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string ContactPerson { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public string Address { get; set; }
    public decimal DefaultPrice { get; set; }
    public int LeadTimeDays { get; set; }
    public string PaymentTerms { get; set; }
    public bool IsActive { get; set; }
    public List<SupplierAttachmentDto> Attachments { get; set; } = [];
}

public class SupplierAttachmentDto
{
    public Guid FileId { get; set; }
    public string FileName { get; set; }
}

public class SupplierGetListDto : PagedResultRequestDto
{
    public string FilterText { get; set; }
    public bool? OnlyActive { get; set; }
}

public class CreateUpdateSupplierDto
{
    public string Name { get; set; }
    public string ContactPerson { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public string Address { get; set; }
    public decimal DefaultPrice { get; set; }
    public int LeadTimeDays { get; set; }
    public string PaymentTerms { get; set; }
    public bool IsActive { get; set; } = true;
}
