/*
 * Lists, reads, creates, updates and deletes per-branch consumable settings (minimum threshold and
 * carried flag), mapping entities to DTOs and wrapping every outcome, success or caught exception,
 * in a ResultDto. Each operation consults the caller's effective branch filter from
 * InventoryBranchScope: a non-null filter confines reads and writes to that branch, while null
 * means no restriction. Single-record reads and updates go through GetInBranchScopeAsync, which
 * reports an out-of-scope record as not found.
 */
using FluentResults;
using Melteria.Inventory.Args.BranchConsumables;
using Melteria.Inventory.BranchScoping;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.BranchConsumables;

[Authorize("Inventory.BranchStock")]
public class BranchConsumableAppService : ApplicationService, IBranchConsumableAppService
{
    private readonly IRepository<BranchConsumableEntity, Guid> _repository;

    public BranchConsumableAppService(IRepository<BranchConsumableEntity, Guid> repository)
        => _repository = repository;

    public async Task<ResultDto<PagedResultDto<BranchConsumableDto>>> GetListAsync(
        BranchConsumableGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
            // The scope condition is applied before the input filter and both must hold, so an
            // input BranchId naming another branch yields an empty page rather than widening
            // access.
            if (branchFilter != null) query = query.Where(x => x.BranchId == branchFilter.Value);

            if (input.BranchId.HasValue)
                query = query.Where(x => x.BranchId == input.BranchId.Value);
            if (input.ConsumableId.HasValue)
                query = query.Where(x => x.ConsumableId == input.ConsumableId.Value);

            // The count runs on the filtered query before paging, so 45 matches with SkipCount 20
            // and MaxResultCount 10 return TotalCount 45 and ten items.
            var totalCount = await query.CountAsync();
            var entities = await query
                .OrderBy(x => x.BranchId)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            var dtos = BranchConsumableMapper.ToDto(entities);
            return Result.Ok(new PagedResultDto<BranchConsumableDto>(totalCount, dtos)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PagedResultDto<BranchConsumableDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<BranchConsumableDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await GetInBranchScopeAsync(id);
            return Result.Ok(BranchConsumableMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<BranchConsumableDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.BranchStock.Create")]
    public async Task<ResultDto<BranchConsumableDto>> CreateAsync(CreateUpdateBranchConsumableDto input)
    {
        try
        {
            var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
            // A scoped caller may create records only for its own branch; a mismatch throws, and
            // the catch turns it into a failed result carrying the exception message.
            if (branchFilter != null && input.BranchId != branchFilter.Value)
                throw new AbpAuthorizationException();

            var args = new CreateBranchConsumableArgs
            {
                Id = GuidGenerator.Create(),
                BranchId = input.BranchId,
                ConsumableId = input.ConsumableId,
                MinThreshold = input.MinThreshold,
                IsCarried = input.IsCarried
            };

            var entity = BranchConsumableEntity.Create(args);
            await _repository.InsertAsync(entity, autoSave: true);
            return Result.Ok(BranchConsumableMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<BranchConsumableDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.BranchStock.Edit")]
    public async Task<ResultDto<BranchConsumableDto>> UpdateAsync(Guid id, CreateUpdateBranchConsumableDto input)
    {
        try
        {
            var entity = await GetInBranchScopeAsync(id);
            // Only MinThreshold and IsCarried change; BranchId and ConsumableId in the input are
            // ignored on update.
            entity.UpdateSettings(input.MinThreshold, input.IsCarried);
            await _repository.UpdateAsync(entity, autoSave: true);
            return Result.Ok(BranchConsumableMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<BranchConsumableDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.BranchStock.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            var entity = await _repository.FindAsync(id);
            // A missing or out-of-scope record is skipped and success is still returned, so
            // repeating a delete also reports success.
            if (entity != null && await IsInBranchScopeAsync(entity))
                await _repository.DeleteAsync(entity);
            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message).ToResultDto();
        }
    }

    private async Task<bool> IsInBranchScopeAsync(BranchConsumableEntity entity)
    {
        var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
        // A null filter means no restriction, so every entity counts as in scope.
        return branchFilter == null || entity.BranchId == branchFilter.Value;
    }

    private async Task<BranchConsumableEntity> GetInBranchScopeAsync(Guid id)
    {
        var entity = await _repository.GetAsync(id);
        // An out-of-scope record fails with the same not-found error as a missing id, so its
        // existence in another branch is not disclosed.
        if (!await IsInBranchScopeAsync(entity))
            throw new EntityNotFoundException(typeof(BranchConsumableEntity), id);
        return entity;
    }

}
