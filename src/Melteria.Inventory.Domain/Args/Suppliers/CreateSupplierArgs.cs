/*
 * Arguments for creating a supplier. They mirror CreateUpdateSupplierDto plus an Id, but IsActive
 * has no default here, so it is false unless set.
 */
namespace Melteria.Inventory.Args.Suppliers;

public class CreateSupplierArgs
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
}
