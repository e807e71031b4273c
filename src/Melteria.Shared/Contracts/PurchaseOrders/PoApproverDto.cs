/*
 * Pairs a Guid id with a display name.
 */
namespace Melteria.Shared.Contracts.PurchaseOrders;

public class PoApproverDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}
