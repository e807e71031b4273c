/*
 * Shapes for purchase orders and the actions on them. The read model carries the status, the
 * approver roster with per-approver flags, progress counts, whether the current user may approve,
 * and the order's lines and attachments. The inputs cover create/update with lines, submitting
 * approvers, rejecting with a reason, receiving one line into a lot, and starting an order from a
 * low-stock alert.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.PurchaseOrders;

public class PurchaseOrderDto
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; }
    public PurchaseOrderStatus Status { get; set; }
    public string Notes { get; set; }
    public DateTime CreationTime { get; set; }
    public string LastRejectionReason { get; set; }
    public List<PurchaseOrderApprovalDto> Approvals { get; set; } = [];
    /// <summary>
    /// ApprovedCount against RequiredApprovalCount shows approval progress; the service fills both,
    /// and this type derives neither.
    /// </summary>
    public int ApprovedCount { get; set; }
    public int RequiredApprovalCount { get; set; }
    public bool CanCurrentUserApprove { get; set; }
    public List<PurchaseOrderLineDto> Lines { get; set; } = [];
    public List<PurchaseOrderAttachmentDto> Attachments { get; set; } = [];
}

public class PurchaseOrderLineDto
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public string ConsumableName { get; set; }
    public string ConsumableSku { get; set; }
    public decimal OrderedQty { get; set; }
    public decimal ReceivedQty { get; set; }
    public decimal UnitCost { get; set; }
    public DateTime? ExpectedExpiry { get; set; }
}

public class PurchaseOrderApprovalDto
{
    public Guid ApproverUserId { get; set; }
    public string ApproverName { get; set; }
    /// <summary>
    /// Null until the approver approves; PurchaseOrderApproval.MarkApproved sets this time and
    /// IsApproved together.
    /// </summary>
    public DateTime? ApprovedAtUtc { get; set; }
    public bool IsApproved { get; set; }
}

public class PurchaseOrderAttachmentDto
{
    public Guid FileId { get; set; }
    public string FileName { get; set; }
}

public class PurchaseOrderGetListDto : PagedResultRequestDto
{
    public Guid? BranchId { get; set; }
    public Guid? SupplierId { get; set; }
    public PurchaseOrderStatus? Status { get; set; }
}

public class CreateUpdatePurchaseOrderDto
{
    public Guid BranchId { get; set; }
    public Guid SupplierId { get; set; }
    public string Notes { get; set; }
    public List<CreateUpdatePurchaseOrderLineDto> Lines { get; set; } = [];
}

public class CreateUpdatePurchaseOrderLineDto
{
    public Guid ConsumableId { get; set; }
    public decimal OrderedQty { get; set; }
    public decimal UnitCost { get; set; }
    public DateTime? ExpectedExpiry { get; set; }
}

public class SubmitPurchaseOrderForApprovalDto
{
    public List<Guid> ApproverUserIds { get; set; } = [];
}

public class RejectPurchaseOrderDto
{
    public string Reason { get; set; }
}

public class ReceivePurchaseOrderLineDto
{
    /// <summary>
    /// Names a line of the order whose id is passed to ReceiveLineAsync; LotNumber and ExpiryDate
    /// describe the stock lot being received.
    /// </summary>
    public Guid LineId { get; set; }
    public decimal Qty { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// Input for CreateFromLowStockAsync. It names the branch and consumable from a LowStockAlertDto,
/// with an optional supplier and a quantity to order.
/// </summary>
public class CreatePurchaseOrderFromAlertDto
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid? SupplierId { get; set; }
    public decimal SuggestedQty { get; set; }
}
