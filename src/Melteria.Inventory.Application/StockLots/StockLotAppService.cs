/*
 * Lists, reads and archives stock lots, limited to the branch that InventoryBranchScope allows for
 * the current call. Each public method catches any exception and returns a failed ResultDto
 * holding only its message, instead of throwing. GetAsync and DeleteAsync both load through
 * GetScopedEntityAsync, so a lot outside the scope is treated as missing. The listing maps
 * entities through StockLotMapper, then fills in consumable name and unit of measure from a second
 * query.
 */
using FluentResults;
using Melteria.Inventory.BranchScoping;
using Melteria.Inventory.Consumables;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.StockLots;

[Authorize("Inventory.Movements")]
public class StockLotAppService : ApplicationService, IStockLotAppService
{
    private readonly IRepository<StockLotEntity, Guid> _repository;
    private readonly IRepository<ConsumableEntity, Guid> _consumableRepository;

    public StockLotAppService(
        IRepository<StockLotEntity, Guid> repository,
        IRepository<ConsumableEntity, Guid> consumableRepository)
    {
        _repository = repository;
        _consumableRepository = consumableRepository;
    }

    public async Task<ResultDto<PagedResultDto<StockLotDto>>> GetListAsync(StockLotGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();

            // If the scope yields a branch, results are limited to it; a null filter leaves every
            // branch visible.
            var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
            if (branchFilter.HasValue)
            {
                query = query.Where(x => x.BranchId == branchFilter.Value);
            }

            if (!string.IsNullOrWhiteSpace(input.FilterText))
            {
                query = query.Where(x => x.LotNumber.Contains(input.FilterText!));
            }

            if (input.BranchId.HasValue)
            {
                // This is added on top of the scope filter, so asking for a branch outside the
                // scope returns an empty page and does not widen access.
                query = query.Where(x => x.BranchId == input.BranchId.Value);
            }

            if (input.ConsumableId.HasValue)
            {
                query = query.Where(x => x.ConsumableId == input.ConsumableId.Value);
            }

            // Listings drop lots with zero or negative on-hand quantity, but GetAsync still
            // returns such a lot by id.
            query = query.Where(x => x.OnHandQuantity > 0);

            // The count runs after all filters and before paging, so 45 matches with
            // MaxResultCount 10 return 10 items and a total of 45.
            var totalCount = await query.CountAsync();

            var items = await query
                .OrderBy(x => x.ExpiryDate)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            var dtos = StockLotMapper.ToDto(items);

            // Hydrate ConsumableName + Uom from the Consumable lookup.
            var consumableIds = items.Select(e => e.ConsumableId).Distinct().ToList();
            // A single query loads only the distinct consumables on this page; a DTO whose
            // consumable is not found keeps its name and unit unset.
            var consumables = await (await _consumableRepository.GetQueryableAsync())
                .Where(c => consumableIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name, c.UoM })
                .ToListAsync();
            var lookup = consumables.ToDictionary(
                c => c.Id,
                c => (Name: c.Name, Uom: c.UoM));
            foreach (var dto in dtos)
            {
                if (lookup.TryGetValue(dto.ConsumableId, out var meta))
                {
                    dto.ConsumableName = meta.Name;
                    dto.Uom = meta.Uom;
                }
            }

            return Result.Ok(new PagedResultDto<StockLotDto>(totalCount, dtos)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PagedResultDto<StockLotDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<StockLotDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await GetScopedEntityAsync(id);
            return Result.Ok(StockLotMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<StockLotDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Movements.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            var entity = await GetScopedEntityAsync(id);
            // Deleting archives the lot and saves it rather than removing the row.
            entity.Archive();
            await _repository.UpdateAsync(entity);

            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message).ToResultDto();
        }
    }

    private async Task<StockLotEntity> GetScopedEntityAsync(Guid id)
    {
        var entity = await _repository.GetAsync(id);
        var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
        // A lot in another branch raises the same not-found exception as a missing id, so callers
        // cannot tell the two cases apart.
        if (branchFilter.HasValue && entity.BranchId != branchFilter.Value)
        {
            throw new EntityNotFoundException(typeof(StockLotEntity), id);
        }
        return entity;
    }
}


public static class StockLotMapper
{
    /// <summary>
    /// Copies only the stored lot fields; ConsumableName and Uom stay unset until GetListAsync
    /// fills them.
    /// </summary>
    public static StockLotDto ToDto(StockLotEntity e) => new()
    {
        Id = e.Id,
        ConsumableId = e.ConsumableId,
        BranchId = e.BranchId,
        LotNumber = e.LotNumber,
        ExpiryDate = e.ExpiryDate,
        OnHandQuantity = e.OnHandQuantity,
    };

    public static List<StockLotDto> ToDto(IEnumerable<StockLotEntity> list) => list.Select(ToDto).ToList();
}
