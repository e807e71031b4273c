/*
 * Serves branch stock records through an application service that lists, reads, creates and
 * deletes them, and wraps each outcome in a result DTO instead of letting exceptions escape. The
 * operations ask InventoryBranchScope, resolved lazily, for a branch filter: null means no
 * restriction, a value pins the caller to that branch. Out-of-branch reads and deletes surface as
 * not-found, and out-of-branch creates as an authorization failure. BranchStockMapper turns
 * entities into the returned DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Inventory.Args.BranchStock;
using Melteria.Inventory.BranchScoping;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.BranchStock;

[Authorize("Inventory.BranchStock")]
public class BranchStockAppService : ApplicationService, IBranchStockAppService
{
    private readonly IRepository<BranchStockEntity, Guid> _repository;

    public BranchStockAppService(IRepository<BranchStockEntity, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<ResultDto<PagedResultDto<BranchStockDto>>> GetListAsync(BranchStockGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>()
                .GetEffectiveBranchFilterAsync();
            // The scope filter is applied before the caller's own filters, so asking for another
            // branch yields an empty page rather than its data: with scope A and input BranchId B,
            // both Where clauses apply and no row matches.
            if (branchFilter.HasValue)
                query = query.Where(x => x.BranchId == branchFilter.Value);
            if (!string.IsNullOrWhiteSpace(input.FilterText))
                query = query.Where(x => x.BranchName.Contains(input.FilterText));
            if (input.BranchId.HasValue)
                query = query.Where(x => x.BranchId == input.BranchId.Value);
            // Counting runs on the filtered but unpaged query, so totalCount is the full number of
            // matches while the page holds at most MaxResultCount items.
            var totalCount = await query.CountAsync();
            // Ordering by BranchName before Skip and Take gives the paging a defined order across
            // requests.
            var entities = await query.OrderBy(x => x.BranchName)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();
            return ResultDtoExtensions.ToResultDto(Result.Ok(new PagedResultDto<BranchStockDto>(totalCount, BranchStockMapper.ToDto(entities))));
        }
        catch (Exception ex)
        {
            // Any exception, including not-found or authorization errors, becomes a failed result
            // that carries only the exception message.
            return ResultDtoExtensions.ToResultDto(Result.Fail<PagedResultDto<BranchStockDto>>(ex.Message));
        }
    }

    public async Task<ResultDto<BranchStockDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // The scope check runs after loading, and an out-of-scope record fails the same way as
            // a missing id.
            await EnsureWithinBranchScopeAsync(entity);
            return ResultDtoExtensions.ToResultDto(Result.Ok(BranchStockMapper.ToDto(entity)));
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail<BranchStockDto>(ex.Message));
        }
    }

    [Authorize("Inventory.BranchStock.Create")]
    public async Task<ResultDto<BranchStockDto>> CreateAsync(CreateUpdateBranchStockDto input)
    {
        try
        {
            var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>()
                .GetEffectiveBranchFilterAsync();
            // A pinned user may create stock only for their own branch; when the branch is
            // unresolved the filter is Guid.Empty, so any other BranchId is rejected.
            if (branchFilter.HasValue && input.BranchId != branchFilter.Value)
                throw new AbpAuthorizationException();

            var args = new CreateBranchStockArgs
            {
                Id = GuidGenerator.Create(),
                BranchId = input.BranchId,
                BranchName = input.BranchName
            };
            var entity = BranchStockEntity.Create(args);
            await _repository.InsertAsync(entity, autoSave: true);
            return ResultDtoExtensions.ToResultDto(Result.Ok(BranchStockMapper.ToDto(entity)));
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail<BranchStockDto>(ex.Message));
        }
    }

    [Authorize("Inventory.BranchStock.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            // FindAsync gives null for a missing id, in which case the scope check is skipped and
            // the delete call still runs.
            var entity = await _repository.FindAsync(id);
            if (entity != null)
                await EnsureWithinBranchScopeAsync(entity);
            await _repository.DeleteAsync(id);
            return ResultDtoExtensions.ToResultDto(Result.Ok());
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail(ex.Message));
        }
    }

    /// <summary>
    /// With a null filter every entity passes; otherwise a branch mismatch throws
    /// EntityNotFoundException, not an authorization error.
    /// </summary>
    private async Task EnsureWithinBranchScopeAsync(BranchStockEntity entity)
    {
        var branchFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>()
            .GetEffectiveBranchFilterAsync();
        if (branchFilter.HasValue && entity.BranchId != branchFilter.Value)
            throw new EntityNotFoundException(typeof(BranchStockEntity), entity.Id);
    }
}

public static class BranchStockMapper
{
    public static BranchStockDto ToDto(BranchStockEntity e) => new()
    {
        Id = e.Id,
        BranchId = e.BranchId,
        BranchName = e.BranchName
    };

    /// <summary>
    /// Maps each entity in input order through the single-entity overload.
    /// </summary>
    public static List<BranchStockDto> ToDto(IEnumerable<BranchStockEntity> list) => list.Select(ToDto).ToList();
}
