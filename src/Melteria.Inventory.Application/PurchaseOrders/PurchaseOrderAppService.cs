/*
 * Exposes purchase-order operations: listing, reading, creating and editing orders, running them
 * through approval, receiving stock against their lines, and managing attachments. Most operations
 * load the order aggregate from its repository and call a domain method on it, which enforces the
 * state rules. They then save the order and return it through ToDtoEnrichedAsync, which adds
 * supplier, consumable, approver and branch names. Receiving a line also touches stock lots and
 * stock movements and publishes a distributed event. Every public method except ReceiveLineAsync
 * catches exceptions and returns them as a failed ResultDto carrying the exception message.
 */
using FluentResults;
using Melteria.Inventory.Args.PurchaseOrders;
using Melteria.Inventory.Args.StockLots;
using Melteria.Inventory.Args.StockMovements;
using Melteria.Inventory.BranchScoping;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Melteria.Inventory.Suppliers;
using Melteria.Masterdata.Branch;
using Melteria.Shared.Common;
using Melteria.Shared.Contracts.PurchaseOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;

namespace Melteria.Inventory.PurchaseOrders;

/// <summary>
/// The class-level policy only lets callers reach the service; the write and approval methods each
/// demand a more specific permission on top of it.
/// </summary>
[Authorize(InventoryPermissions.PurchaseOrders.Default)]
public class PurchaseOrderAppService : ApplicationService, IPurchaseOrderAppService
{
    private readonly IRepository<PurchaseOrderEntity, Guid> _poRepository;
    private readonly IRepository<SupplierEntity, Guid> _supplierRepository;
    private readonly IRepository<ConsumableEntity, Guid> _consumableRepository;
    private readonly IRepository<StockLotEntity, Guid> _lotRepository;
    private readonly IRepository<StockMovementEntity, Guid> _movementRepository;
    /// <summary>
    /// Supplies the branch the caller is limited to, if any; GetListAsync and GetAsync use it to
    /// hide orders from other branches.
    /// </summary>
    private readonly InventoryBranchScope _branchScope;
    /// <summary>
    /// Checked before a receipt so stock is not changed in a branch while a stock count is running
    /// there.
    /// </summary>
    private readonly IInventoryCountLock _countLock;
    private readonly IDistributedEventBus _distributedEventBus;
    /// <summary>
    /// Supplies the pool of users allowed to approve, both for the picker list and for validating a
    /// submission.
    /// </summary>
    private readonly IPoApproverResolver _approverResolver;
    private readonly IPurchaseOrderApprovalNotifier _approvalNotifier;
    private readonly IIdentityUserAppService _identityUserAppService;
    private readonly IBranchAppService _branchAppService;

    public PurchaseOrderAppService(
        IRepository<PurchaseOrderEntity, Guid> poRepository,
        IRepository<SupplierEntity, Guid> supplierRepository,
        IRepository<ConsumableEntity, Guid> consumableRepository,
        IRepository<StockLotEntity, Guid> lotRepository,
        IRepository<StockMovementEntity, Guid> movementRepository,
        InventoryBranchScope branchScope,
        IInventoryCountLock countLock,
        IDistributedEventBus distributedEventBus,
        IPoApproverResolver approverResolver,
        IPurchaseOrderApprovalNotifier approvalNotifier,
        IIdentityUserAppService identityUserAppService,
        IBranchAppService branchAppService)
    {
        _poRepository = poRepository;
        _supplierRepository = supplierRepository;
        _consumableRepository = consumableRepository;
        _lotRepository = lotRepository;
        _movementRepository = movementRepository;
        _branchScope = branchScope;
        _countLock = countLock;
        _distributedEventBus = distributedEventBus;
        _approverResolver = approverResolver;
        _approvalNotifier = approvalNotifier;
        _identityUserAppService = identityUserAppService;
        _branchAppService = branchAppService;
        // Points the inherited L[...] lookups at InventoryResource, so keys such as
        // PurchaseOrderApproverNotEligible resolve there.
        LocalizationResource = typeof(Melteria.Inventory.Localization.InventoryResource);
    }

    public async Task<ResultDto<PagedResultDto<PurchaseOrderDto>>> GetListAsync(PurchaseOrderGetListDto input)
    {
        try
        {
            // Filters are composed on the queryable and run as one database query, so each
            // condition below narrows the same set.
            var query = await _poRepository.GetQueryableAsync();
            var branchFilter = await _branchScope.GetEffectiveBranchFilterAsync();
            if (branchFilter.HasValue)
            {
                var currentUserId = CurrentUser.Id;
                // A branch-scoped caller sees their branch's orders plus any order from another
                // branch that is waiting on them as an approver. The currentUserId.HasValue guard
                // keeps anonymous callers to their branch only.
                query = query.Where(x => x.BranchId == branchFilter.Value ||
                    (currentUserId.HasValue && x.Status == PurchaseOrderStatus.PendingApproval &&
                     x.Approvals.Any(a => a.ApproverUserId == currentUserId.Value)));
            }
            // The optional filters are ANDed with the scope above, so a scoped user asking for
            // another branch sees only that branch's orders pending their approval.
            if (input.BranchId.HasValue)
                query = query.Where(x => x.BranchId == input.BranchId.Value);
            if (input.SupplierId.HasValue)
                query = query.Where(x => x.SupplierId == input.SupplierId.Value);
            if (input.Status.HasValue)
                query = query.Where(x => x.Status == input.Status.Value);

            // Counted before paging so the total reflects all matching orders, not just the page
            // returned.
            var totalCount = await query.CountAsync();
            // Newest first; SkipCount and MaxResultCount come straight from the input.
            var entities = await query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();

            // Names are looked up only for the orders on this page, in at most two queries.
            var (supplierNames, consumables) = await BuildLookupsAsync(entities);
            return Result.Ok(new PagedResultDto<PurchaseOrderDto>(totalCount, PurchaseOrderMapper.ToDto(entities, supplierNames, consumables, CurrentUser.Id))).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PagedResultDto<PurchaseOrderDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<PurchaseOrderDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await _poRepository.GetAsync(id);
            var branchFilter = await _branchScope.GetEffectiveBranchFilterAsync();
            // Uses the same visibility rule as the list. A hidden order raises
            // EntityNotFoundException, which the catch turns into the same failure as a missing
            // id.
            if (branchFilter.HasValue && entity.BranchId != branchFilter.Value &&
                !(entity.Status == PurchaseOrderStatus.PendingApproval && entity.Approvals.Any(a => a.ApproverUserId == CurrentUser.Id)))
                throw new EntityNotFoundException(typeof(PurchaseOrderEntity), id);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Create)]
    public async Task<ResultDto<PurchaseOrderDto>> CreateAsync(CreateUpdatePurchaseOrderDto input)
    {
        try
        {
            // The header is built first; lines are attached afterwards through SetLines.
            var entity = PurchaseOrderEntity.Create(new CreatePurchaseOrderArgs
            {
                Id = GuidGenerator.Create(),
                BranchId = input.BranchId,
                SupplierId = input.SupplierId,
                Notes = input.Notes
            });
            // Each input line gets a fresh Guid.
            entity.SetLines(input.Lines.Select(l =>
                PurchaseOrderLine.Create(GuidGenerator.Create(), l.ConsumableId, l.OrderedQty, l.UnitCost, l.ExpectedExpiry)));
            await _poRepository.InsertAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<PurchaseOrderDto>> UpdateAsync(Guid id, CreateUpdatePurchaseOrderDto input)
    {
        try
        {
            var entity = await _poRepository.GetAsync(id);
            entity.UpdateNotes(input.Notes);
            // Notes, supplier and lines are overwritten from the input. SetLines replaces the line
            // set, and every line gets a new Guid on each update, so line ids a client held before
            // the update no longer match.
            entity.ChangeSupplier(input.SupplierId);
            entity.SetLines(input.Lines.Select(l =>
                PurchaseOrderLine.Create(GuidGenerator.Create(), l.ConsumableId, l.OrderedQty, l.UnitCost, l.ExpectedExpiry)));
            await _poRepository.UpdateAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Delete)]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            await _poRepository.DeleteAsync(id);
            return Result.Ok().ToResultDto();
        }
        catch (Exception ex) { return Result.Fail(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<List<PoApproverDto>>> GetEligibleApproversAsync()
    {
        try
        {
            var approvers = await _approverResolver.GetApproversAsync();
            var currentUserId = CurrentUser.Id;
            // The caller is left out of the list so they are not offered as their own approver;
            // for an anonymous caller nothing is removed.
            var eligible = approvers.Where(a => !currentUserId.HasValue || a.Id != currentUserId.Value).ToList();
            return Result.Ok(eligible).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<List<PoApproverDto>>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<PurchaseOrderDto>> SubmitForApprovalAsync(Guid id, SubmitPurchaseOrderForApprovalDto input)
    {
        try
        {
            // Input is normalised first: a null list becomes empty, Guid.Empty entries are
            // dropped, and duplicates collapse. For example, [A, Empty, A, B] becomes [A, B].
            var requested = (input.ApproverUserIds ?? new List<Guid>()).Where(x => x != Guid.Empty).Distinct().ToList();
            var eligibleIds = await _approverResolver.GetApproverUserIdsAsync();
            // One ineligible id fails the whole submission before the order is loaded, so nothing
            // is changed. An empty list passes this check, and what happens next is left to
            // SubmitForApproval.
            if (requested.Any(rid => !eligibleIds.Contains(rid)))
            {
                return Result.Fail<PurchaseOrderDto>(L["PurchaseOrderApproverNotEligible"]).ToResultDto();
            }

            var entity = await _poRepository.GetAsync(id);
            // The domain method records the requested approvers; the order is saved before anyone
            // is notified.
            entity.SubmitForApproval(requested);
            await _poRepository.UpdateAsync(entity);

            // FindAsync may return null; the notifier then receives a null supplier name.
            var supplier = await _supplierRepository.FindAsync(entity.SupplierId);
            await _approvalNotifier.NotifyApprovalRequiredAsync(requested, supplier?.Name);

            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Approve)]
    public async Task<ResultDto<PurchaseOrderDto>> ApproveAsync(Guid id)
    {
        try
        {
            var currentUserId = CurrentUser.Id;
            // An approval must be tied to a user id, so anonymous callers are turned away with the
            // same message used for non-assigned approvers.
            if (!currentUserId.HasValue)
            {
                return Result.Fail<PurchaseOrderDto>(L["PurchaseOrderNotAnAssignedApprover"]).ToResultDto();
            }

            var entity = await _poRepository.GetAsync(id);
            // Approve records this user's decision at Clock.Now and reports whether the order is
            // now fully approved.
            var fullyApproved = entity.Approve(currentUserId.Value, Clock.Now);
            await _poRepository.UpdateAsync(entity);

            // The creator is told only once, when the last required approval lands, and only if
            // the order has a recorded creator.
            if (fullyApproved && entity.CreatorId.HasValue)
            {
                var supplier = await _supplierRepository.FindAsync(entity.SupplierId);
                await _approvalNotifier.NotifyApprovedAsync(entity.CreatorId.Value, supplier?.Name);
            }

            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Approve)]
    public async Task<ResultDto<PurchaseOrderDto>> RejectAsync(Guid id, RejectPurchaseOrderDto input)
    {
        try
        {
            var currentUserId = CurrentUser.Id;
            if (!currentUserId.HasValue)
            {
                return Result.Fail<PurchaseOrderDto>(L["PurchaseOrderNotAnAssignedApprover"]).ToResultDto();
            }

            var entity = await _poRepository.GetAsync(id);
            // Unlike approval, every successful rejection notifies the creator, passing the
            // rejection reason along.
            entity.Reject(currentUserId.Value, input.Reason);
            await _poRepository.UpdateAsync(entity);

            if (entity.CreatorId.HasValue)
            {
                var supplier = await _supplierRepository.FindAsync(entity.SupplierId);
                await _approvalNotifier.NotifyRejectedAsync(entity.CreatorId.Value, supplier?.Name, input.Reason);
            }

            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<PurchaseOrderDto>> CloseAsync(Guid id)
    {
        try
        {
            var entity = await _poRepository.GetAsync(id);
            // Close leaves the state checks to the entity; this method only saves and maps the
            // result.
            entity.Close();
            await _poRepository.UpdateAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Receive)]
    public async Task<ResultDto<PurchaseOrderDto>> ReceiveLineAsync(Guid id, ReceivePurchaseOrderLineDto input)
    {
        // This method has no try/catch, so any exception here goes straight to the caller instead
        // of becoming a failed ResultDto.
        var entity = await _poRepository.GetAsync(id);
        // The counting check runs before any state changes, so a blocked receipt leaves the order,
        // lots and movements untouched.
        await _countLock.EnsureBranchNotCountingAsync(entity.BranchId);

        // The entity applies the quantity to the line first. The line is then read back for its
        // consumable and unit cost.
        entity.ReceiveLine(input.LineId, input.Qty);
        var line = entity.Lines.First(x => x.Id == input.LineId);

        // Stock goes into the lot for this branch, consumable and lot number, which is created
        // empty if it does not exist yet.
        var lot = await FindOrCreateLotAsync(entity.BranchId, line.ConsumableId, input.LotNumber, input.ExpiryDate);
        // Quantity and cost are added together at the line's ordered unit cost, not a cost from
        // the receipt input.
        lot.IncreaseWithCost(input.Qty, line.UnitCost);
        await _lotRepository.UpdateAsync(lot);

        // Rounded to five decimals with decimal.Round's default midpoint-to-even rule; for
        // example, 3 × 2.123456 = 6.370368 becomes 6.37037. The same value is stored on the
        // movement and sent as the event amount.
        var receiptCost = decimal.Round(input.Qty * line.UnitCost, 5);

        // Records the receipt as an already-applied Receipt movement linked to the lot, carrying
        // the unit cost and the rounded cost value.
        var movement = StockMovementEntity.Create(new CreateStockMovementArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = line.ConsumableId,
            LotId = lot.Id,
            BranchId = entity.BranchId,
            Type = StockMovementType.Receipt,
            Qty = input.Qty,
            Reason = L["PurchaseOrderReceiptReason"],
            IsAutoDecrement = false,
            Status = StockMovementStatus.Applied,
            UnitCost = line.UnitCost,
            CostValue = receiptCost
        });
        await _movementRepository.InsertAsync(movement);

        // The order is saved after the lot and movement, so all three changes are in hand before
        // the event is published.
        await _poRepository.UpdateAsync(entity);

        var supplier = await _supplierRepository.FindAsync(entity.SupplierId);
        // Announces the receipt to other services. ReferenceId is "PO-REC-" plus the movement id
        // as 32 hex digits without hyphens, which ties the event to one movement.
        await _distributedEventBus.PublishAsync(new PurchaseOrderReceivedEto
        {
            TenantId = CurrentTenant.Id,
            PurchaseOrderId = entity.Id,
            BranchId = entity.BranchId,
            SupplierId = entity.SupplierId,
            SupplierName = supplier?.Name,
            Amount = receiptCost,
            ReferenceId = $"PO-REC-{movement.Id:N}",
            ReceiptDate = Clock.Now
        });

        return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Create)]
    public async Task<ResultDto<PurchaseOrderDto>> CreateFromLowStockAsync(CreatePurchaseOrderFromAlertDto input)
    {
        try
        {
            // An explicit supplier wins. Otherwise the consumable's default supplier is used, and
            // a missing consumable leaves supplierId null.
            var supplierId = input.SupplierId;
            if (!supplierId.HasValue)
            {
                var consumable = await _consumableRepository.FindAsync(input.ConsumableId);
                supplierId = consumable?.DefaultSupplierId;
            }
            // Fails only when neither source gives a supplier; no order is created then.
            if (!supplierId.HasValue)
            {
                return Result.Fail<PurchaseOrderDto>(L["PurchaseOrderNoSupplierForConsumable"]).ToResultDto();
            }

            var entity = PurchaseOrderEntity.Create(new CreatePurchaseOrderArgs
            {
                Id = GuidGenerator.Create(),
                BranchId = input.BranchId,
                SupplierId = supplierId.Value,
                Notes = L["PurchaseOrderCreatedFromLowStock"]
            });

            // A single line for the suggested quantity, with unit cost 0 and no expected expiry.
            entity.AddLine(PurchaseOrderLine.Create(GuidGenerator.Create(), input.ConsumableId, input.SuggestedQty, 0m, null));

            await _poRepository.InsertAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<PurchaseOrderDto>> AddAttachmentAsync(Guid id, PurchaseOrderAttachmentDto input)
    {
        try
        {
            var entity = await _poRepository.GetAsync(id);
            // The value object is bound to this order's id, together with the file id and name
            // from the input.
            entity.AddAttachment(PurchaseOrderAttachedFileValueObject.Create(entity.Id, input.FileId, input.FileName));
            await _poRepository.UpdateAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.PurchaseOrders.Edit)]
    public async Task<ResultDto<PurchaseOrderDto>> RemoveAttachmentAsync(Guid id, Guid fileId)
    {
        try
        {
            var entity = await _poRepository.GetAsync(id);
            // The attachment is removed by its file id; how a missing id is handled is left to the
            // entity.
            entity.RemoveAttachment(fileId);
            await _poRepository.UpdateAsync(entity);
            return Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PurchaseOrderDto>(ex.Message).ToResultDto(); }
    }

    private async Task<StockLotEntity> FindOrCreateLotAsync(Guid branchId, Guid consumableId, string? lotNumber, DateTime? expiryDate)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        // An existing lot is matched on branch, consumable and lot number only. Its expiry date is
        // left as it is, and expiryDate is used only when a new lot is created.
        var lot = await lotQuery.FirstOrDefaultAsync(x =>
            x.BranchId == branchId && x.ConsumableId == consumableId && x.LotNumber == lotNumber);

        if (lot != null) return lot;

        var created = StockLotEntity.Create(new CreateStockLotArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = consumableId,
            BranchId = branchId,
            LotNumber = lotNumber,
            ExpiryDate = expiryDate,
            OnHandQuantity = 0m
        });
        // A new lot starts at zero on hand. The caller then increases it and passes it to
        // UpdateAsync, so a new lot is inserted and then updated in the same receipt.
        return await _lotRepository.InsertAsync(created);
    }

    private async Task<PurchaseOrderDto> ToDtoEnrichedAsync(PurchaseOrderEntity entity)
    {
        // Reuses the batch lookup with a one-element array, so single orders and list pages are
        // mapped the same way.
        var (supplierNames, consumables) = await BuildLookupsAsync(new[] { entity });
        var approverNames = await ResolveApproverNamesAsync(entity);
        // The current user id is passed through to the mapper along with the name lookups.
        var dto = PurchaseOrderMapper.ToDto(entity, supplierNames, consumables, CurrentUser.Id, approverNames);
        // The branch name is set after mapping because the mapper has no branch lookup; it stays
        // null if the branch cannot be resolved.
        dto.BranchName = await ResolveBranchNameAsync(entity.BranchId);
        return dto;
    }

    /// <summary>
    /// Resolves the display name (first + last name) of every approver in the
    /// PO's per-approver rows. An approver who can no longer be resolved (e.g.
    /// deleted user) is simply omitted.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ResolveApproverNamesAsync(PurchaseOrderEntity entity)
    {
        var names = new Dictionary<Guid, string>();
        // Makes one identity call per distinct approver id.
        foreach (var approverId in entity.Approvals.Select(a => a.ApproverUserId).Distinct())
        {
            try
            {
                var user = await _identityUserAppService.GetAsync(approverId);
                // String concatenation treats a null name part as empty, so Name "Ana" with no
                // surname gives "Ana" after Trim. When both parts are blank, the user name is used
                // instead.
                var fullName = (user.Name + " " + user.Surname).Trim();
                names[approverId] = string.IsNullOrWhiteSpace(fullName) ? user.UserName : fullName;
            }
            catch (Exception) { /* unresolvable approver is omitted */ }
        }
        return names;
    }

    private async Task<string?> ResolveBranchNameAsync(Guid branchId)
    {
        try
        {
            var result = await _branchAppService.GetAsync(branchId);
            // A failed result, a null value or an exception all yield null, so a branch lookup
            // problem never fails the surrounding request.
            return result.IsSuccess ? result.Value?.Name : null;
        }
        catch (Exception) { return null; }
    }

    private async Task<(Dictionary<Guid, string> SupplierNames, Dictionary<Guid, (string Name, string Sku)> Consumables)> BuildLookupsAsync(IReadOnlyCollection<PurchaseOrderEntity> entities)
    {
        // Ids are deduplicated so each supplier and consumable is fetched once, however many
        // orders or lines refer to it.
        var supplierIds = entities.Select(x => x.SupplierId).Distinct().ToList();
        var consumableIds = entities.SelectMany(x => x.Lines).Select(l => l.ConsumableId).Distinct().ToList();

        var supplierNames = new Dictionary<Guid, string>();
        // The query is skipped when there are no ids, and an empty dictionary is returned instead.
        if (supplierIds.Count > 0)
        {
            var sq = await _supplierRepository.GetQueryableAsync();
            // Ids with no matching row are simply missing from the dictionary, so the mapper must
            // cope with absent keys.
            supplierNames = (await sq.Where(s => supplierIds.Contains(s.Id)).ToListAsync())
                .ToDictionary(s => s.Id, s => s.Name);
        }
        var consumables = new Dictionary<Guid, (string Name, string Sku)>();
        if (consumableIds.Count > 0)
        {
            var cq = await _consumableRepository.GetQueryableAsync();
            // Each consumable id maps to its name and SKU as a tuple.
            consumables = (await cq.Where(c => consumableIds.Contains(c.Id)).ToListAsync())
                .ToDictionary(c => c.Id, c => (c.Name, c.Sku));
        }
        return (supplierNames, consumables);
    }
}
