/*
 * Turns purchase-order approval events into notifications for individual users. Approval requests
 * fan out to each approver, while approved and rejected outcomes go to the creator. All three
 * paths funnel into one private dispatch method that builds the notification data and hands it to
 * the dispatch service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melteria.Shared.Domain.Branches;
using Dignite.Abp.Notifications;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Melteria.Inventory.PurchaseOrders;

/// <summary>
/// Dispatches PO approval notifications via Dignite's ABP notification module, routed by
/// the user reference property. Notifications are best-effort: a delivery
/// failure is logged and never fails the caller.
/// </summary>
public class PurchaseOrderApprovalNotifier : IPurchaseOrderApprovalNotifier, ITransientDependency
{
    private readonly INotificationDispatchService _notificationDispatchService;
    private readonly ILogger<PurchaseOrderApprovalNotifier> _logger;
    public PurchaseOrderApprovalNotifier(
        INotificationDispatchService notificationDispatchService,
        ILogger<PurchaseOrderApprovalNotifier> logger)
    {
        _notificationDispatchService = notificationDispatchService;
        _logger = logger;
    }

    /// <summary>
    /// Approvers are notified one after another; since DispatchAsync catches its own errors, one
    /// failed delivery does not stop the rest.
    /// </summary>
    public async Task NotifyApprovalRequiredAsync(IEnumerable<Guid> approverUserIds, string supplierName)
    {
        foreach (var userId in approverUserIds)
        {
            await DispatchAsync("InventoryPurchaseOrderApprovalRequired", userId, supplierName, reason: null);
        }
    }

    public Task NotifyApprovedAsync(Guid creatorUserId, string supplierName) =>
        DispatchAsync("InventoryPurchaseOrderApproved", creatorUserId, supplierName, reason: null);

    public Task NotifyRejectedAsync(Guid creatorUserId, string supplierName, string reason) =>
        DispatchAsync("InventoryPurchaseOrderRejected", creatorUserId, supplierName, reason);

    private async Task DispatchAsync(string notificationName, Guid userId, string supplierName, string reason)
    {
        // An empty id has no recipient, so nothing is sent and nothing is logged.
        if (userId == Guid.Empty)
        {
            return;
        }

        try
        {
            var data = new NotificationData();
            // The recipient id is stored under the property name mapped for user-id references,
            // which routes the notification to that user.
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.UserId)] = userId;
            // Both placeholders are always supplied, and a null supplier becomes an empty string;
            // the branch name is always empty here.
            data.WithPlaceholder("SupplierName", supplierName ?? string.Empty)
                .WithPlaceholder("BranchName", string.Empty);

            // Only the rejection path passes a reason, so only that notification gets a Reason
            // placeholder.
            if (reason is not null)
            {
                data.WithPlaceholder("Reason", reason);
            }

            await _notificationDispatchService.DispatchAsync(notificationName, data);
        }
        catch (Exception ex)
        {
            // Any failure in building or sending is logged with the notification name and user id,
            // then swallowed.
            _logger.LogError(ex, "Failed to dispatch PO notification {Notification} to {UserId}", notificationName, userId);
        }
    }
}
