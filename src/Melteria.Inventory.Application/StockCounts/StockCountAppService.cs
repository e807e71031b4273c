/*
 * Application service that lists, reads, creates, edits, deletes and closes stock counts, keeping
 * each count inside the caller's branch scope. Create and update record the lots' current on-hand
 * quantity beside each counted quantity, and SetCountedQtyAsync changes one line's count later.
 * CloseAsync reconciles the lots with the counted quantities and writes one signed adjustment
 * movement per lot it changes. Every method catches exceptions and returns them as a failed
 * ResultDto, and DTOs are enriched with consumable names, SKUs and lot numbers loaded in batch.
 */
using Melteria.Inventory.BranchScoping;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Localization;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Melteria.Inventory.StockCounts;

/// <summary>
/// Methods that carry their own Authorize attribute need that policy as well as this one.
/// </summary>
[Authorize("Inventory.StockCounts")]
public class StockCountAppService :
    Volo.Abp.Application.Services.ApplicationService,
    IStockCountAppService
{
    private readonly Volo.Abp.Domain.Repositories.IRepository<StockCountEntity, Guid> _countRepository;
    private readonly Volo.Abp.Domain.Repositories.IRepository<ConsumableEntity, Guid> _consumableRepository;
    private readonly Volo.Abp.Domain.Repositories.IRepository<StockLotEntity, Guid> _lotRepository;
    private readonly Volo.Abp.Domain.Repositories.IRepository<StockMovementEntity, Guid> _movementRepository;
    private readonly InventoryBranchScope _branchScope;

    public StockCountAppService(
        Volo.Abp.Domain.Repositories.IRepository<StockCountEntity, Guid> countRepository,
        Volo.Abp.Domain.Repositories.IRepository<ConsumableEntity, Guid> consumableRepository,
        Volo.Abp.Domain.Repositories.IRepository<StockLotEntity, Guid> lotRepository,
        Volo.Abp.Domain.Repositories.IRepository<StockMovementEntity, Guid> movementRepository,
        InventoryBranchScope branchScope)
    {
        _countRepository = countRepository;
        _consumableRepository = consumableRepository;
        _lotRepository = lotRepository;
        _movementRepository = movementRepository;
        _branchScope = branchScope;
        LocalizationResource = typeof(InventoryResource);
    }

    public async Task<ResultDto<Volo.Abp.Application.Dtos.PagedResultDto<StockCountDto>>> GetListAsync(
        StockCountGetListDto input)
    {
        try
        {
            var query = await _countRepository.GetQueryableAsync();
            // A scoped caller is limited to their own branch, and input.BranchId narrows the
            // result further. If both are set and differ, for example scope A and input B, no
            // count matches and the page is empty.
            var branchFilter = await _branchScope.GetEffectiveBranchFilterAsync();
            if (branchFilter.HasValue)
                query = query.Where(x => x.BranchId == branchFilter.Value);

            if (input.BranchId.HasValue)
                query = query.Where(x => x.BranchId == input.BranchId.Value);

            if (input.Status.HasValue)
                query = query.Where(x => x.Status == input.Status.Value);

            // The count is taken before Skip/Take, so totalCount covers every matching record and
            // not just this page.
            var totalCount = await query.CountAsync();

            var entities = await query
                .OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            // One lookup pass serves the whole page, so the number of lookup queries does not grow
            // with the number of records.
            var (consumables, lotNumbers) = await BuildLookupsAsync(entities);

            return FluentResults.Result.Ok(new Volo.Abp.Application.Dtos.PagedResultDto<StockCountDto>(
                totalCount,
                StockCountMapper.ToDto(entities, consumables, lotNumbers))).ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail<Volo.Abp.Application.Dtos.PagedResultDto<StockCountDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<StockCountDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await _countRepository.GetAsync(id);
            // The branch check runs after loading because the branch is only known from the stored
            // entity. A missing id throws from GetAsync, and the catch turns that into a failed
            // result.
            await EnsureBranchAccessAsync(entity.BranchId);
            return FluentResults.Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail<StockCountDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.StockCounts.Create")]
    public async Task<ResultDto<StockCountDto>> CreateAsync(CreateUpdateStockCountDto input)
    {
        try
        {
            await EnsureBranchAccessAsync(input.BranchId);
            var entity = StockCountEntity.Create(new Args.StockCounts.CreateStockCountArgs
            {
                Id = GuidGenerator.Create(),
                BranchId = input.BranchId,
                Notes = input.Notes
            });

            // Lines are snapshotted before the insert, so each line stores the system quantity as
            // it stood at creation time.
            await SnapshotAndSetLinesAsync(entity, input.Lines);

            await _countRepository.InsertAsync(entity);
            return FluentResults.Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail<StockCountDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.StockCounts.Edit")]
    public async Task<ResultDto<StockCountDto>> UpdateAsync(Guid id, CreateUpdateStockCountDto input)
    {
        try
        {
            var entity = await _countRepository.GetAsync(id);
            await EnsureBranchAccessAsync(entity.BranchId);
            entity.UpdateNotes(input.Notes);
            // All lines are rebuilt and re-snapshotted, so the system quantities are refreshed.
            // Because each line gets a new id, ids from an earlier DTO no longer match.
            await SnapshotAndSetLinesAsync(entity, input.Lines);
            await _countRepository.UpdateAsync(entity);
            return FluentResults.Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail<StockCountDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.StockCounts.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            var entity = await _countRepository.GetAsync(id);
            await EnsureBranchAccessAsync(entity.BranchId);
            await _countRepository.DeleteAsync(entity);
            return FluentResults.Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.StockCounts.Edit")]
    public async Task<ResultDto<StockCountDto>> SetCountedQtyAsync(Guid id, SetCountedQtyDto input)
    {
        try
        {
            var entity = await _countRepository.GetAsync(id);
            await EnsureBranchAccessAsync(entity.BranchId);
            // The line is found by input.LineId inside the entity, so the id must come from the
            // latest DTO of this count.
            entity.SetCountedQty(input.LineId, input.CountedQty);
            await _countRepository.UpdateAsync(entity);
            return FluentResults.Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return FluentResults.Result.Fail<StockCountDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.StockCounts.Close")]
    public async Task<ResultDto<StockCountDto>> CloseAsync(Guid id)
    {
        try
        {
            var entity = await _countRepository.GetAsync(id);
            await EnsureBranchAccessAsync(entity.BranchId);
            // The count is marked closed before any stock changes. If a later step throws, the
            // rollback in the catch undoes both the status change and the lot updates.
            entity.Close();

            foreach (var line in entity.Lines)
            {
                if (line.LotId.HasValue)
                {
                    var lot = await _lotRepository.GetAsync(line.LotId.Value);
                    await EnsureBranchAccessAsync(lot.BranchId);
                    // The difference is taken against the lot's current on-hand quantity, not the
                    // stored snapshot. For example, counted 8 with 10 on hand gives diff -2, so
                    // Decrease(2) runs and a movement of -2 is written.
                    var diff = line.CountedQty - lot.OnHandQuantity;
                    if (diff == 0m)
                        continue;
                    if (diff > 0m)
                        lot.Increase(diff);
                    else
                        lot.Decrease(-diff);
                    await _lotRepository.UpdateAsync(lot);
                    await InsertAdjustMovementAsync(entity.BranchId, line.ConsumableId, lot.Id, diff);
                }
                else
                {
                    // A line with no lot is compared with the live total across all of this
                    // consumable's lots in the branch.
                    var snapshot = await GetSystemQtySnapshotAsync(entity.BranchId, line.ConsumableId, null);
                    var diff = line.CountedQty - snapshot;
                    if (diff == 0m)
                        continue;
                    if (diff > 0m)
                    {
                        // A surplus goes into the lot with the earliest expiry date; if the branch
                        // has no lot for this consumable, a new empty lot is created to receive
                        // it.
                        var lot = await FindOrCreateLotAsync(entity.BranchId, line.ConsumableId);
                        lot.Increase(diff);
                        await _lotRepository.UpdateAsync(lot);
                        await InsertAdjustMovementAsync(entity.BranchId, line.ConsumableId, lot.Id, diff);
                    }
                    else
                    {
                        var remaining = -diff;
                        var lotQuery = await _lotRepository.GetQueryableAsync();
                        // Only lots holding stock are drawn down. Lots with an expiry date come
                        // first (false sorts before true), earliest expiry first, and lots with no
                        // expiry come last.
                        var lots = await lotQuery
                            .Where(x => x.BranchId == entity.BranchId && x.ConsumableId == line.ConsumableId && x.OnHandQuantity > 0m)
                            .OrderBy(x => x.ExpiryDate == null)
                            .ThenBy(x => x.ExpiryDate)
                            .ToListAsync();

                        foreach (var lot in lots)
                        {
                            if (remaining <= 0m)
                                break;
                            // The shortage is spread across lots in order. For example, a
                            // remaining 5 over lots holding 3 and 4 takes 3 and then 2, writing
                            // movements of -3 and -2 and leaving the second lot at 2.
                            var take = Math.Min(remaining, lot.OnHandQuantity);
                            lot.Decrease(take);
                            await _lotRepository.UpdateAsync(lot);
                            await InsertAdjustMovementAsync(entity.BranchId, line.ConsumableId, lot.Id, -take);
                            remaining -= take;
                        }
                    }
                }
            }

            await _countRepository.UpdateAsync(entity);
            return FluentResults.Result.Ok(await ToDtoEnrichedAsync(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            // The exception is caught and not rethrown, so without this explicit rollback the unit
            // of work would complete and persist any partial lot changes.
            await CurrentUnitOfWork.RollbackAsync();
            return FluentResults.Result.Fail<StockCountDto>(ex.Message).ToResultDto();
        }
    }

    /// <summary>
    /// A null filter means the caller is unrestricted; otherwise any branch other than the caller's
    /// is refused with an authorization exception.
    /// </summary>
    private async Task EnsureBranchAccessAsync(Guid branchId)
    {
        var branchFilter = await _branchScope.GetEffectiveBranchFilterAsync();
        if (branchFilter.HasValue && branchFilter.Value != branchId)
            throw new Volo.Abp.Authorization.AbpAuthorizationException();
    }

    /// <summary>
    /// qty is signed: positive for a surplus, negative for a shortage. The movement is created
    /// already Applied, because the lot quantity has already been changed by the caller.
    /// </summary>
    private async Task InsertAdjustMovementAsync(Guid branchId, Guid consumableId, Guid lotId, decimal qty)
    {
        var movement = StockMovementEntity.Create(new Args.StockMovements.CreateStockMovementArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = consumableId,
            LotId = lotId,
            BranchId = branchId,
            Type = StockMovementType.Adjustment,
            Qty = qty,
            Reason = L["StockCountAdjustmentReason"],
            IsAutoDecrement = false,
            Status = StockMovementStatus.Applied
        });
        await _movementRepository.InsertAsync(movement);
    }

    /// <summary>
    /// The entity's lines are replaced wholesale by SetLines, and each new line gets a freshly
    /// generated id.
    /// </summary>
    private async Task SnapshotAndSetLinesAsync(StockCountEntity entity, List<CreateUpdateStockCountLineDto> inputLines)
    {
        var newLines = new List<StockCountLine>();
        foreach (var input in inputLines)
        {
            var snapshot = await GetSystemQtySnapshotAsync(entity.BranchId, input.ConsumableId, input.LotId);
            newLines.Add(StockCountLine.Create(
                GuidGenerator.Create(),
                input.ConsumableId,
                input.LotId,
                snapshot,
                input.CountedQty));
        }
        entity.SetLines(newLines);
    }

    /// <summary>
    /// With a lot id, the lot is looked up by id alone, and a missing lot counts as 0. Without one,
    /// the branch's lots for the consumable are summed.
    /// </summary>
    private async Task<decimal> GetSystemQtySnapshotAsync(Guid branchId, Guid consumableId, Guid? lotId)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        if (lotId.HasValue)
        {
            var lot = await lotQuery.FirstOrDefaultAsync(x => x.Id == lotId.Value);
            return lot?.OnHandQuantity ?? 0m;
        }

        return await lotQuery
            .Where(x => x.BranchId == branchId && x.ConsumableId == consumableId)
            .SumAsync(x => (decimal?)x.OnHandQuantity) ?? 0m;
    }

    /// <summary>
    /// Picks the same lot that a shortage would draw from first, except that it also considers
    /// empty lots.
    /// </summary>
    private async Task<StockLotEntity> FindOrCreateLotAsync(Guid branchId, Guid consumableId)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        var existing = await lotQuery
            .Where(x => x.BranchId == branchId && x.ConsumableId == consumableId)
            .OrderBy(x => x.ExpiryDate == null)
            .ThenBy(x => x.ExpiryDate)
            .FirstOrDefaultAsync();

        if (existing != null)
            return existing;

        // The fallback lot starts at zero with no expiry and a localized lot number, and the
        // caller then increases it by the surplus.
        var created = StockLotEntity.Create(new Args.StockLots.CreateStockLotArgs
        {
            Id = GuidGenerator.Create(),
            ConsumableId = consumableId,
            BranchId = branchId,
            LotNumber = L["StockCountAdjustmentLotNumber"],
            ExpiryDate = null,
            OnHandQuantity = 0m
        });
        // The inserted entity is returned so the caller can increase it and use its id in the
        // movement.
        return await _lotRepository.InsertAsync(created);
    }

    private async Task<StockCountDto> ToDtoEnrichedAsync(StockCountEntity entity)
    {
        // Reuses the batch lookup with a one-element collection, so single and paged results are
        // enriched the same way.
        var (consumables, lotNumbers) = await BuildLookupsAsync(new[] { entity });
        return StockCountMapper.ToDto(entity, consumables, lotNumbers);
    }

    /// <summary>
    /// Runs at most two queries, each filtered by an id list. Ids with no matching row are simply
    /// absent from the dictionaries the mapper receives.
    /// </summary>
    private async Task<(Dictionary<Guid, (string Name, string Sku)> Consumables, Dictionary<Guid, string> LotNumbers)> BuildLookupsAsync(
        IReadOnlyCollection<StockCountEntity> entities)
    {
        var consumableIds = entities.SelectMany(x => x.Lines).Select(l => l.ConsumableId).Distinct().ToList();
        var lotIds = entities.SelectMany(x => x.Lines).Where(l => l.LotId.HasValue).Select(l => l.LotId!.Value).Distinct().ToList();

        var consumables = new Dictionary<Guid, (string Name, string Sku)>();
        // The query is skipped when there are no lines, so counts without lines add no database
        // work.
        if (consumableIds.Count > 0)
        {
            var cq = await _consumableRepository.GetQueryableAsync();
            consumables = (await cq.Where(c => consumableIds.Contains(c.Id)).ToListAsync())
                .ToDictionary(c => c.Id, c => (c.Name, c.Sku));
        }

        var lotNumbers = new Dictionary<Guid, string>();
        // Only lines tied to a specific lot contribute ids, so consumable-level lines never need a
        // lot number.
        if (lotIds.Count > 0)
        {
            var lq = await _lotRepository.GetQueryableAsync();
            lotNumbers = (await lq.Where(l => lotIds.Contains(l.Id)).ToListAsync())
                .ToDictionary(l => l.Id, l => l.LotNumber);
        }

        return (consumables, lotNumbers);
    }
}
