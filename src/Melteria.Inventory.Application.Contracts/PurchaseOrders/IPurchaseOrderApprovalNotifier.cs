using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melteria.Inventory.PurchaseOrders;

/// <summary>
/// Approval requests can go to several approvers, but approve and reject go only to the creator.
/// Orders are identified only by supplier name.
/// </summary>
public interface IPurchaseOrderApprovalNotifier
{
    /// <summary>
    /// Fire "PO waiting for approval" to one or more approvers.
    /// </summary>
    Task NotifyApprovalRequiredAsync(
        IEnumerable<Guid> approverUserIds,
        string supplierName);

    /// <summary>
    /// Notify the PO creator that their PO was approved by an approver.
    /// </summary>
    Task NotifyApprovedAsync(Guid creatorUserId, string supplierName);

    /// <summary>
    /// Notify the PO creator that their PO was rejected.
    /// </summary>
    Task NotifyRejectedAsync(Guid creatorUserId, string supplierName, string reason);
}
