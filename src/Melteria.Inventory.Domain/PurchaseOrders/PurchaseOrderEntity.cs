/*
 * Keeps one purchase order for a branch and supplier and guards its status changes. It starts as
 * Draft, and notes, supplier and lines can change only while it is Draft or Rejected. Submitting
 * replaces the approval set and moves the order to PendingApproval; the last assigned approval
 * turns it Approved, while any single assigned approver can send it back to an editable Rejected.
 * Receipts are taken only once it is Approved or PartiallyReceived, and each one recomputes the
 * status from all lines. Close and the attachment methods work in any status.
 */
using Melteria.Inventory.Args.PurchaseOrders;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.PurchaseOrders;

public class PurchaseOrderEntity : CreationAuditedAggregateRoot<Guid>
{
    private readonly List<PurchaseOrderLine> _lines = new();
    private readonly List<PurchaseOrderApproval> _approvals = new();
    private readonly List<PurchaseOrderAttachedFileValueObject> _attachments = new();

    public Guid BranchId { get; private set; }
    public Guid SupplierId { get; private set; }
    public PurchaseOrderStatus Status { get; private set; }
    public string Notes { get; private set; }
    public string LastRejectionReason { get; private set; }
    public IReadOnlyCollection<PurchaseOrderLine> Lines => _lines;
    public IReadOnlyCollection<PurchaseOrderApproval> Approvals => _approvals;
    public IReadOnlyCollection<PurchaseOrderAttachedFileValueObject> Attachments => _attachments;

    private PurchaseOrderEntity()
    {
    }

    public static PurchaseOrderEntity Create(CreatePurchaseOrderArgs args) => new()
    {
        Id = args.Id,
        BranchId = args.BranchId,
        SupplierId = args.SupplierId,
        Notes = args.Notes,
        Status = PurchaseOrderStatus.Draft
    };

    public void UpdateNotes(string notes)
    {
        EnsureEditable();
        Notes = notes;
    }

    public void ChangeSupplier(Guid supplierId)
    {
        EnsureEditable();
        SupplierId = supplierId;
    }

    public void SetLines(IEnumerable<PurchaseOrderLine> lines)
    {
        EnsureEditable();
        _lines.Clear();
        _lines.AddRange(lines);
    }

    public void AddLine(PurchaseOrderLine line)
    {
        EnsureEditable();
        _lines.Add(line);
    }

    public void SubmitForApproval(IEnumerable<Guid> approverIds)
    {
        EnsureEditable();
        // Approvals are built before the empty check, so an empty id list throws and leaves the
        // old approvals and status as they were. A repeated id gives that user two approvals, so
        // that user must approve twice.
        var approvals = approverIds.Select(PurchaseOrderApproval.Create).ToList();
        if (approvals.Count == 0)
            throw new BusinessException("Inventory:PurchaseOrderApproverRequired");
        _approvals.Clear();
        _approvals.AddRange(approvals);
        Status = PurchaseOrderStatus.PendingApproval;
    }

    /// <summary>
    /// Returns true only on the call that marks the last open approval. With three approvers, the
    /// first two calls return false, and the third sets Approved and returns true.
    /// </summary>
    public bool Approve(Guid userId, DateTime now)
    {
        GetPendingApproval(userId).MarkApproved(now);
        if (_approvals.Any(x => !x.IsApproved))
            return false;
        Status = PurchaseOrderStatus.Approved;
        return true;
    }

    public void Reject(Guid userId, string reason)
    {
        // Called only for its checks: the order must be PendingApproval, and the user must still
        // hold an unapproved approval. The approval itself stays unmarked, and the reason is kept
        // until a later rejection overwrites it.
        GetPendingApproval(userId);
        LastRejectionReason = reason;
        Status = PurchaseOrderStatus.Rejected;
    }

    public void ReceiveLine(Guid lineId, decimal qty)
    {
        if (Status != PurchaseOrderStatus.Approved && Status != PurchaseOrderStatus.PartiallyReceived)
            throw new BusinessException("Inventory:PurchaseOrderNotReceivable");
        // An unknown lineId throws InvalidOperationException from First, before the quantity is
        // checked.
        var line = _lines.First(x => x.Id == lineId);
        // The quantity must be positive and fit the open remainder. For example, ordered 10 with 4
        // already received allows 0 < qty ≤ 6.
        if (qty <= 0m || qty > line.OrderedQty - line.ReceivedQty)
            throw new BusinessException("Inventory:PurchaseOrderInvalidReceiveQty");
        line.Receive(qty);
        // Received needs every line full, so receiving all 6 on that line still gives
        // PartiallyReceived while any other line is short.
        Status = _lines.All(x => x.ReceivedQty >= x.OrderedQty)
            ? PurchaseOrderStatus.Received
            : PurchaseOrderStatus.PartiallyReceived;
    }

    public void Close() => Status = PurchaseOrderStatus.Closed;

    public void AddAttachment(PurchaseOrderAttachedFileValueObject attachment) => _attachments.Add(attachment);

    public void RemoveAttachment(Guid fileId) => _attachments.RemoveAll(x => x.FileId == fileId);

    private void EnsureEditable()
    {
        if (Status != PurchaseOrderStatus.Draft && Status != PurchaseOrderStatus.Rejected)
            throw new BusinessException("Inventory:PurchaseOrderNotEditable");
    }

    private PurchaseOrderApproval GetPendingApproval(Guid userId)
    {
        if (Status != PurchaseOrderStatus.PendingApproval)
            throw new BusinessException("Inventory:PurchaseOrderNotPendingApproval");
        return _approvals.FirstOrDefault(x => x.ApproverUserId == userId && !x.IsApproved)
            ?? throw new BusinessException("Inventory:PurchaseOrderNotAnAssignedApprover");
    }
}
