/*
 * Exposes create, read, list, update and delete operations for service bills of materials over a
 * generic repository. Each bill links a service to a set of consumables and quantities. Every
 * method wraps its work in a try block and turns any exception into a failed result carrying the
 * exception message, so callers inspect the result rather than catch. Entities become DTOs through
 * the static mapper in the same file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Inventory.Domain.ServiceBoms;
using Melteria.Inventory.Args.ServiceBoms;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.ServiceBoms;

/// <summary>
/// The class-level permission covers reads; create, edit and delete each also require their own
/// narrower permission.
/// </summary>
[Authorize(InventoryPermissions.Boms.Default)]
public class ServiceBomAppService :
    ApplicationService,
    IServiceBomAppService
{
    private readonly IRepository<ServiceBomEntity, Guid> _repository;

    public ServiceBomAppService(IRepository<ServiceBomEntity, Guid> repository) => _repository = repository;

    public async Task<ResultDto<PagedResultDto<ServiceBomDto>>> GetListAsync(ServiceBomGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            // The service filter is optional; without it all bills are listed.
            if (input.ServiceId.HasValue) query = query.Where(x => x.ServiceId == input.ServiceId.Value);
            // Counting before Skip and Take makes the total reflect the whole filtered set, not
            // just the returned page.
            var totalCount = await query.CountAsync();
            // Ordering by service id gives Skip and Take a defined order across pages; skip 20 and
            // take 10 return the 21st to 30th rows of that order.
            var entities = await query.OrderBy(x => x.ServiceId).Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();
            return Result.Ok(new PagedResultDto<ServiceBomDto>(totalCount, ServiceBomMapper.ToDto(entities))).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<PagedResultDto<ServiceBomDto>>(ex.Message).ToResultDto(); }
    }

    public async Task<ResultDto<ServiceBomDto>> GetAsync(Guid id)
    {
        // A missing id makes the repository throw, which comes back as a failed result with its
        // message.
        try { return Result.Ok(ServiceBomMapper.ToDto(await _repository.GetAsync(id))).ToResultDto(); }
        catch (Exception ex) { return Result.Fail<ServiceBomDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.Boms.Create)]
    public async Task<ResultDto<ServiceBomDto>> CreateAsync(CreateUpdateServiceBomDto input)
    {
        try
        {
            // The id comes from the framework's GUID generator; service and branch are set only
            // here at creation.
            var args = new CreateServiceBomArgs { Id = GuidGenerator.Create(), ServiceId = input.ServiceId, BranchId = input.BranchId };
            var entity = ServiceBomEntity.Create(args);
            // Lines from the input replace the entity's line set; a null line list throws and
            // returns as a failure.
            entity.SetLines(input.Lines.Select(l => BomLine.Create(l.ConsumableId, l.Quantity)));
            // Saving immediately means database errors surface inside this try block rather than
            // at a later commit.
            await _repository.InsertAsync(entity, autoSave: true);
            return Result.Ok(ServiceBomMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<ServiceBomDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.Boms.Edit)]
    public async Task<ResultDto<ServiceBomDto>> UpdateAsync(Guid id, CreateUpdateServiceBomDto input)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // Only the lines change on update; the stored service and branch stay as created.
            entity.SetLines(input.Lines.Select(l => BomLine.Create(l.ConsumableId, l.Quantity)));
            await _repository.UpdateAsync(entity, autoSave: true);
            return Result.Ok(ServiceBomMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex) { return Result.Fail<ServiceBomDto>(ex.Message).ToResultDto(); }
    }

    [Authorize(InventoryPermissions.Boms.Delete)]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try { await _repository.DeleteAsync(id); return Result.Ok().ToResultDto(); }
        catch (Exception ex) { return Result.Fail(ex.Message).ToResultDto(); }
    }
}

/// <summary>
/// Maps entities and lines to DTOs; the list overloads apply the single-item mappings in input
/// order.
/// </summary>
public static class ServiceBomMapper
{
    public static BomLineDto ToDto(BomLine line) => new() { ConsumableId = line.ConsumableId, Quantity = line.Quantity };
    public static List<BomLineDto> ToDto(IEnumerable<BomLine> lines) => lines.Select(ToDto).ToList();
    public static ServiceBomDto ToDto(ServiceBomEntity e) => new()
    {
        Id = e.Id,
        ServiceId = e.ServiceId,
        BranchId = e.BranchId,
        Lines = ToDto(e.Lines)
    };
    public static List<ServiceBomDto> ToDto(IEnumerable<ServiceBomEntity> list) => list.Select(ToDto).ToList();
}
