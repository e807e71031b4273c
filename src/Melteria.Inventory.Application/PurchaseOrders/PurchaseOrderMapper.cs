/*
 * Builds purchase order DTOs from entities, filling in display names from lookup dictionaries the
 * caller supplies. When a dictionary is null or lacks a key, the matching name fields are left
 * null instead of failing. The single-entity method also works out approval progress and whether
 * the given user may approve. The list overload passes no approver names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melteria.Inventory.PurchaseOrders;

namespace Melteria.Inventory.PurchaseOrders;

public static class PurchaseOrderMapper
{
    public static PurchaseOrderDto ToDto(
        PurchaseOrderEntity e,
        IReadOnlyDictionary<Guid, string> supplierNames,
        IReadOnlyDictionary<Guid, (string Name, string Sku)> consumables,
        Guid? currentUserId = null,
        IReadOnlyDictionary<Guid, string> approverNames = null)
    {
        // A null supplierNames dictionary and a missing key both give a null SupplierName.
        var supplierName = supplierNames != null && supplierNames.TryGetValue(e.SupplierId, out var sn) ? sn : null;
        // ApprovedCount counts approved rows, and RequiredApprovalCount counts all approval rows.
        // For example, three rows with two approved give 2 of 3. CanCurrentUserApprove is true
        // only while the order is pending approval and the given user has an approval row that is
        // not yet approved.
        return new PurchaseOrderDto
        {
            Id = e.Id,
            BranchId = e.BranchId,
            SupplierId = e.SupplierId,
            SupplierName = supplierName,
            Status = e.Status,
            Notes = e.Notes,
            CreationTime = e.CreationTime,
            LastRejectionReason = e.LastRejectionReason,
            Approvals = e.Approvals.Select(a =>
            {
                // Approver names are optional. Without the dictionary, every ApproverName is null.
                var approverName = approverNames != null && approverNames.TryGetValue(a.ApproverUserId, out var an) ? an : null;
                return new PurchaseOrderApprovalDto
                {
                    ApproverUserId = a.ApproverUserId,
                    ApproverName = approverName,
                    ApprovedAtUtc = a.ApprovedAtUtc,
                    IsApproved = a.IsApproved
                };
            }).ToList(),
            ApprovedCount = e.Approvals.Count(a => a.IsApproved),
            RequiredApprovalCount = e.Approvals.Count,
            CanCurrentUserApprove = e.Status == PurchaseOrderStatus.PendingApproval
                                    && currentUserId.HasValue
                                    && e.Approvals.Any(a => a.ApproverUserId == currentUserId.Value && !a.IsApproved),
            Lines = e.Lines.Select(l =>
            {
                // Name and SKU both stay null when the consumables dictionary is null or has no
                // entry for the line's consumable.
                string consumableName = null;
                string consumableSku = null;
                if (consumables != null && consumables.TryGetValue(l.ConsumableId, out var c))
                {
                    consumableName = c.Name;
                    consumableSku = c.Sku;
                }
                return new PurchaseOrderLineDto
                {
                    Id = l.Id,
                    ConsumableId = l.ConsumableId,
                    ConsumableName = consumableName,
                    ConsumableSku = consumableSku,
                    OrderedQty = l.OrderedQty,
                    ReceivedQty = l.ReceivedQty,
                    UnitCost = l.UnitCost,
                    ExpectedExpiry = l.ExpectedExpiry
                };
            }).ToList(),
            Attachments = e.Attachments.Select(a => new PurchaseOrderAttachmentDto
            {
                FileId = a.FileId,
                FileName = a.FileName
            }).ToList()
        };
    }

    /// <summary>
    /// approverNames is not forwarded, so DTOs from this overload always have a null ApproverName.
    /// </summary>
    public static List<PurchaseOrderDto> ToDto(
        IEnumerable<PurchaseOrderEntity> list,
        IReadOnlyDictionary<Guid, string> supplierNames,
        IReadOnlyDictionary<Guid, (string Name, string Sku)> consumables,
        Guid? currentUserId = null)
        => list.Select(e => ToDto(e, supplierNames, consumables, currentUserId)).ToList();
}
