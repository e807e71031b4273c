/*
 * One approver's slot on a purchase order. It is created unapproved, and MarkApproved sets the
 * flag and timestamp together. Both the factory and the mutator are internal, so only this
 * assembly can create or change a slot.
 */
namespace Melteria.Inventory.PurchaseOrders;

public class PurchaseOrderApproval
{
    public Guid ApproverUserId { get; private set; }
    public bool IsApproved { get; private set; }
    public DateTime? ApprovedAtUtc { get; private set; }

    private PurchaseOrderApproval()
    {
    }

    internal static PurchaseOrderApproval Create(Guid approverUserId) => new() { ApproverUserId = approverUserId };

    internal void MarkApproved(DateTime now)
    {
        IsApproved = true;
        ApprovedAtUtc = now;
    }
}
