/*
 * Records stock movements against per-branch lots of consumables and keeps each lot's on-hand
 * quantity in step with them. Listing filters movements by branch scope and optional criteria and
 * pages them newest first. Receipts, issues, adjustments, transfers and reversals first check that
 * the affected branches are not under a count lock, then change lot quantities and insert movement
 * rows through shared private helpers. Issues and transfer outflows draw from lots earliest expiry
 * first, and a reversal posts an opposite movement and links the original to it. Every repository
 * write here passes autoSave: true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Melteria.Inventory.BranchScoping;
using Melteria.Inventory.Localization;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.StockLots;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.StockMovements;

/// <summary>
/// The class-level policy covers every method, and the methods that change stock also require
/// Inventory.Movements.Create.
/// </summary>
[Authorize("Inventory.Movements")]
public class StockMovementAppService : ApplicationService, IStockMovementAppService
{
    private readonly IRepository<StockMovementEntity, Guid> _movementRepository;
    private readonly IRepository<StockLotEntity, Guid> _lotRepository;
    private readonly InventoryBranchScope _branchScope;
    private readonly IInventoryCountLock _countLock;

    public StockMovementAppService(
        IRepository<StockMovementEntity, Guid> movementRepository,
        IRepository<StockLotEntity, Guid> lotRepository,
        InventoryBranchScope branchScope,
        IInventoryCountLock countLock)
    {
        _movementRepository = movementRepository;
        _lotRepository = lotRepository;
        _branchScope = branchScope;
        _countLock = countLock;
        // Makes L[...] look up keys such as MovementAlreadyReversed in InventoryResource.
        LocalizationResource = typeof(InventoryResource);
    }

    public async Task<ResultDto<PagedResultDto<StockMovementDto>>> GetListAsync(StockMovementGetListDto input)
    {
        try
        {
            var query = await _movementRepository.GetQueryableAsync();

            // The scope filter and input.BranchId are both applied, so they combine as AND. Asking
            // for a branch outside the caller's scope returns an empty page, not that branch.
            var branchFilter = await _branchScope.GetEffectiveBranchFilterAsync();
            if (branchFilter.HasValue)
                query = query.Where(x => x.BranchId == branchFilter.Value);
            if (input.BranchId.HasValue)
                query = query.Where(x => x.BranchId == input.BranchId.Value);

            if (input.ConsumableId.HasValue)
                query = query.Where(x => x.ConsumableId == input.ConsumableId.Value);

            if (input.Type.HasValue)
                query = query.Where(x => x.Type == input.Type.Value);

            // The count is taken before Skip/Take, so totalCount covers all matching rows and not
            // just the page.
            var totalCount = await query.CountAsync();
            // Newest first. For example, SkipCount 20 with MaxResultCount 10 returns the 21st to
            // 30th newest movements.
            var entities = await query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            return Result.Ok(new PagedResultDto<StockMovementDto>(totalCount, StockMovementMapper.ToDto(entities)))
                .ToResultDto();
        }
        catch (Exception e)
        {
            // Only listing turns exceptions into a failed ResultDto carrying the message. The
            // write methods let exceptions propagate.
            return Result.Fail<PagedResultDto<StockMovementDto>>(e.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Movements.Create")]
    public async Task<ResultDto<StockMovementDto>> ReceiveAsync(ReceiveStockDto input)
    {
        await _countLock.EnsureBranchNotCountingAsync(input.BranchId);

        // An existing lot with the same branch, consumable and lot number is reused as is, so
        // input.ExpiryDate only takes effect when a new lot is created.
        var lot = await FindOrCreateLotAsync(input.BranchId, input.ConsumableId, input.LotNumber, input.ExpiryDate);
        lot.Increase(input.Qty);
        await _lotRepository.UpdateAsync(lot, autoSave: true);

        var movement = await InsertMovementAsync(
            input.ConsumableId, lot.Id, input.BranchId, StockMovementType.Receipt, input.Qty, input.Reason);
        return Result.Ok(StockMovementMapper.ToDto(movement)).ToResultDto();
    }

    [Authorize("Inventory.Movements.Create")]
    public async Task<ResultDto<List<StockMovementDto>>> IssueAsync(IssueStockDto input)
    {
        await _countLock.EnsureBranchNotCountingAsync(input.BranchId);

        // Stock that runs short is not rejected here. Issuing 10 against lots holding 4 and 3
        // books movements of 4 and 3 plus a lot-less movement of 3.
        var movements = await FefoDecrementAsync(
            input.BranchId, input.ConsumableId, input.Qty, StockMovementType.Issue, input.Reason);
        return Result.Ok(StockMovementMapper.ToDto(movements)).ToResultDto();
    }

    [Authorize("Inventory.Movements.Create")]
    public async Task<ResultDto<StockMovementDto>> AdjustAsync(AdjustStockDto input)
    {
        await _countLock.EnsureBranchNotCountingAsync(input.BranchId);

        var lot = await _lotRepository.GetAsync(input.LotId);
        // Adjustments store the signed delta as Qty. With 12 on hand and NewQuantity 8, delta is
        // -4, the lot is decreased by 4 and the movement carries -4. A delta of 0 leaves the lot
        // unchanged but still books a zero movement.
        var delta = input.NewQuantity - lot.OnHandQuantity;
        if (delta > 0)
        {
            lot.Increase(delta);
        }
        else if (delta < 0)
        {
            lot.Decrease(-delta);
        }

        await _lotRepository.UpdateAsync(lot, autoSave: true);
        var movement = await InsertMovementAsync(
            input.ConsumableId, lot.Id, input.BranchId, StockMovementType.Adjustment, delta, input.Reason);
        return Result.Ok(StockMovementMapper.ToDto(movement)).ToResultDto();
    }

    [Authorize("Inventory.Movements.Create")]
    public async Task<ResultDto<List<StockMovementDto>>> TransferAsync(TransferStockDto input)
    {
        // Both branches are checked before any quantity changes.
        await _countLock.EnsureBranchNotCountingAsync(input.SourceBranchId);
        await _countLock.EnsureBranchNotCountingAsync(input.DestinationBranchId);

        // Step 1: FEFO decrement on source
        var legs = await FefoDecrementAsync(
            input.SourceBranchId, input.ConsumableId, input.Qty, StockMovementType.Transfer, input.Reason);
        // A lot-less leg means the source lots could not cover Qty, so the transfer is refused
        // with InsufficientStock.
        if (legs.Any(x => x.LotId == null))
            throw new BusinessException("Inventory:InsufficientStock");

        // Step 2: find/create destination lot and increase
        var destLot = await FindOrCreateLotAsync(
            input.DestinationBranchId, input.ConsumableId, input.DestinationLotNumber, input.DestinationExpiryDate);
        // The destination receives the full Qty into one lot. Source legs and the inbound leg are
        // all Transfer with positive quantities, so only BranchId tells them apart.
        destLot.Increase(input.Qty);
        await _lotRepository.UpdateAsync(destLot, autoSave: true);

        var inLeg = await InsertMovementAsync(
            input.ConsumableId, destLot.Id, input.DestinationBranchId, StockMovementType.Transfer, input.Qty, input.Reason);
        legs.Add(inLeg);

        return Result.Ok(StockMovementMapper.ToDto(legs)).ToResultDto();
    }

    [Authorize("Inventory.Movements.Create")]
    public async Task<ResultDto<StockMovementDto>> ReverseAsync(ReverseStockMovementDto input)
    {
        // An unknown id makes GetAsync throw instead of returning a failed result.
        var movement = await _movementRepository.GetAsync(input.MovementId);
        await _countLock.EnsureBranchNotCountingAsync(movement.BranchId);

        // This guard stops the same movement from being reversed twice.
        if (movement.Status == StockMovementStatus.Reversed)
            return Result.Fail<StockMovementDto>(L["MovementAlreadyReversed"]).ToResultDto();

        decimal lotDelta;
        decimal reversalQty;
        StockMovementType reversalType;

        // Issue becomes Receipt and restores Qty. Receipt becomes Issue and removes Qty.
        // Adjustment negates its signed Qty, so an adjustment of -4 gives lotDelta +4 and a
        // reversal of +4.
        switch (movement.Type)
        {
            case StockMovementType.Issue:
                lotDelta = +movement.Qty;
                reversalQty = movement.Qty;
                reversalType = StockMovementType.Receipt;
                break;
            case StockMovementType.Receipt:
                lotDelta = -movement.Qty;
                reversalQty = movement.Qty;
                reversalType = StockMovementType.Issue;
                break;
            case StockMovementType.Adjustment:
                lotDelta = -movement.Qty;
                reversalQty = -movement.Qty;
                reversalType = StockMovementType.Adjustment;
                break;
            // Transfer, and any other type not listed, cannot be reversed.
            default:
                return Result.Fail<StockMovementDto>(L["MovementTypeNotReversible"]).ToResultDto();
        }

        // Lot-less shortfall movements and zero adjustments reverse only in the ledger and never
        // touch a lot.
        if (movement.LotId.HasValue && lotDelta != 0)
        {
            var lotQuery = await _lotRepository.GetQueryableAsync();
            // IgnoreQueryFilters finds the lot even when global query filters would hide it. If
            // the lot is still missing, the reversal row is recorded anyway.
            var lot = await lotQuery.IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == movement.LotId.Value);

            if (lot is not null)
            {
                if (lotDelta > 0)
                {
                    lot.Increase(lotDelta);
                }
                else
                {
                    lot.Decrease(-lotDelta);
                }
                await _lotRepository.UpdateAsync(lot, autoSave: true);
            }
        }

        // Insert the reversal row with opposite effect
        var reversal = StockMovementEntity.Create(new Args.StockMovements.CreateStockMovementArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = movement.ConsumableId,
            LotId = movement.LotId,
            BranchId = movement.BranchId,
            Type = reversalType,
            Qty = reversalQty,
            Reason = input.Reason,
            OrderServiceId = movement.OrderServiceId,
            OrderId = movement.OrderId,
            IsAutoDecrement = false,
            Status = StockMovementStatus.Applied
        });
        // The reversal copies OrderServiceId and OrderId, so it stays tied to the same order as
        // the original.
        await _movementRepository.InsertAsync(reversal, autoSave: true);

        // Mark the original as reversed with forward link
        movement.MarkReversed(reversal.Id);
        // Saving the Reversed status is what lets the guard above reject a later reversal of this
        // movement.
        await _movementRepository.UpdateAsync(movement, autoSave: true);

        return Result.Ok(StockMovementMapper.ToDto(reversal)).ToResultDto();
    }

    /// <summary>
    /// FEFO decrement: orders the branch's lots with stock on hand by ExpiryDate ascending,
    /// lots without an expiry date last, and decrements up to <paramref name="qty"/> from them.
    /// Books one <see cref="StockMovementEntity"/> per affected lot.
    /// </summary>
    private async Task<List<StockMovementEntity>> FefoDecrementAsync(
        Guid branchId, Guid consumableId, decimal qty, StockMovementType type, string reason)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        // OrderBy on a bool puts false before true, so dated lots sort first. ThenBy then picks
        // the earliest expiry among them. Empty lots are excluded.
        var lots = await lotQuery
            .Where(x => x.BranchId == branchId && x.ConsumableId == consumableId && x.OnHandQuantity > 0)
            .OrderBy(x => x.ExpiryDate == null)   // expiry dated lots first
            .ThenBy(x => x.ExpiryDate)
            .ToListAsync();

        var movements = new List<StockMovementEntity>();
        var remaining = qty;

        foreach (var lot in lots)
        {
            // Stops once the request is met. For qty 5 with lots holding 3 (March) and 4 (June),
            // it takes 3 and then 2, and June keeps 2.
            if (remaining <= 0) break;

            // Capping at the lot's stock means no lot is pushed below zero.
            var take = Math.Min(remaining, lot.OnHandQuantity);
            lot.Decrease(take);
            await _lotRepository.UpdateAsync(lot, autoSave: true);

            var movement = await InsertMovementAsync(
                consumableId, lot.Id, branchId, type, take, reason);
            movements.Add(movement);

            remaining -= take;
        }

        // If there's still remaining quantity, record it as a movement without a lot
        if (remaining > 0)
        {
            var movement = await InsertMovementAsync(
                consumableId, null, branchId, type, remaining, reason);
            movements.Add(movement);
        }

        return movements;
    }

    private async Task<StockLotEntity> FindOrCreateLotAsync(
        Guid branchId, Guid consumableId, string lotNumber, DateTime? expiryDate)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        // Matching uses only branch, consumable and lot number, so expiry plays no part in finding
        // a lot.
        var existing = await lotQuery.FirstOrDefaultAsync(
            x => x.BranchId == branchId && x.ConsumableId == consumableId && x.LotNumber == lotNumber);

        if (existing is not null)
            return existing;

        // New lots start at zero, and callers raise them with Increase afterwards.
        var created = StockLotEntity.Create(new Args.StockLots.CreateStockLotArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = consumableId,
            BranchId = branchId,
            LotNumber = lotNumber,
            ExpiryDate = expiryDate,
            OnHandQuantity = 0
        });
        // The inserted lot is returned so callers can increase and update it.
        return await _lotRepository.InsertAsync(created, autoSave: true);
    }

    private async Task<StockMovementEntity> InsertMovementAsync(
        Guid consumableId, Guid? lotId, Guid branchId,
        StockMovementType type, decimal qty, string? reason)
    {
        // Helper-booked movements have no order ids, IsAutoDecrement false and status Applied.
        // Reversals carry order ids, which this helper does not set.
        var movement = StockMovementEntity.Create(new Melteria.Inventory.Args.StockMovements.CreateStockMovementArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = consumableId,
            LotId = lotId,
            BranchId = branchId,
            Type = type,
            Qty = qty,
            Reason = reason,
            IsAutoDecrement = false,
            Status = StockMovementStatus.Applied
        });
        return await _movementRepository.InsertAsync(movement, autoSave: true);
    }
}
