/*
 * Create, read, update and delete operations for consumables, backed by one repository. Every
 * method catches any exception and turns its message into a failed ResultDto, so callers get a
 * result object instead of an exception. Reading needs the class-level "Inventory.Consumables"
 * permission. Create, edit and delete each need their own extra permission. ConsumableMapper
 * copies entity fields into DTOs for every returned value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Inventory.Args.Consumables;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.Consumables;

[Authorize("Inventory.Consumables")]
public class ConsumableAppService : ApplicationService, IConsumableAppService
{
    private readonly IRepository<ConsumableEntity, Guid> _repository;

    public ConsumableAppService(IRepository<ConsumableEntity, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<ResultDto<PagedResultDto<ConsumableDto>>> GetListAsync(ConsumableGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            // The filter is applied only when the text is not blank, and it matches rows whose Sku
            // or Name contains the text.
            if (!string.IsNullOrWhiteSpace(input.FilterText))
                query = query.Where(x => x.Sku.Contains(input.FilterText) || x.Name.Contains(input.FilterText));
            // The count is taken after filtering but before paging, so the total covers all
            // matching rows and not just the returned page.
            var totalCount = await query.CountAsync();
            // Ordering by Name gives Skip/Take a fixed order. For example, SkipCount 20 and
            // MaxResultCount 10 return the 21st to 30th matching rows by name.
            var entities = await query.OrderBy(x => x.Name)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();
            return ResultDtoExtensions.ToResultDto(Result.Ok(new PagedResultDto<ConsumableDto>(totalCount, ConsumableMapper.ToDto(entities))));
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller. The exception itself and its stack
            // trace are not kept here.
            return ResultDtoExtensions.ToResultDto(Result.Fail<PagedResultDto<ConsumableDto>>(ex.Message));
        }
    }

    public async Task<ResultDto<ConsumableDto>> GetAsync(Guid id)
    {
        try
        {
            // ABP's repository GetAsync throws when no entity has this id, and the catch below
            // turns that into a failed result.
            var entity = await _repository.GetAsync(id);
            return ResultDtoExtensions.ToResultDto(Result.Ok(ConsumableMapper.ToDto(entity)));
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail<ConsumableDto>(ex.Message));
        }
    }

    [Authorize("Inventory.Consumables.Create")]
    public async Task<ResultDto<ConsumableDto>> CreateAsync(CreateUpdateConsumableDto input)
    {
        try
        {
            // The id comes from ABP's GuidGenerator before the entity exists, so the entity is
            // created with its final key.
            var args = new CreateConsumableArgs
            {
                Id = GuidGenerator.Create(),
                Sku = input.Sku,
                Name = input.Name,
                Category = input.Category,
                UoM = input.UoM,
                DefaultSupplierId = input.DefaultSupplierId,
                ExpiryAlertLeadDays = input.ExpiryAlertLeadDays
            };
            var entity = ConsumableEntity.Create(args);
            // autoSave makes the insert save at once, so database errors are raised inside this
            // try rather than later.
            await _repository.InsertAsync(entity, autoSave: true);
            return ResultDtoExtensions.ToResultDto(Result.Ok(ConsumableMapper.ToDto(entity)));
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail<ConsumableDto>(ex.Message));
        }
    }

    [Authorize("Inventory.Consumables.Edit")]
    public async Task<ResultDto<ConsumableDto>> UpdateAsync(Guid id, CreateUpdateConsumableDto input)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // Sku is not passed to Update, so a consumable keeps the SKU it was created with, even
            // though the input carries one.
            entity.Update(input.Name, input.Category, input.UoM, input.DefaultSupplierId, input.ExpiryAlertLeadDays);
            await _repository.UpdateAsync(entity, autoSave: true);
            return ResultDtoExtensions.ToResultDto(Result.Ok(ConsumableMapper.ToDto(entity)));
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail<ConsumableDto>(ex.Message));
        }
    }

    [Authorize("Inventory.Consumables.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            await _repository.DeleteAsync(id);
            return ResultDtoExtensions.ToResultDto(Result.Ok());
        }
        catch (Exception ex)
        {
            return ResultDtoExtensions.ToResultDto(Result.Fail(ex.Message));
        }
    }
}

public static class ConsumableMapper
{
    public static ConsumableDto ToDto(ConsumableEntity e) => new()
    {
        Id = e.Id,
        Sku = e.Sku,
        Name = e.Name,
        Category = e.Category,
        UoM = e.UoM,
        DefaultSupplierId = e.DefaultSupplierId,
        ExpiryAlertLeadDays = e.ExpiryAlertLeadDays
    };

    /// <summary>
    /// The list overload maps each element through the single-entity overload above.
    /// </summary>
    public static List<ConsumableDto> ToDto(IEnumerable<ConsumableEntity> list) => list.Select(ToDto).ToList();
}
