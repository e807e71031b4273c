/*
 * Serves supplier records through application-service methods for paged and filtered listing, an
 * active-only lookup list, single fetch, create, update, delete, and adding or removing file
 * attachments. All methods work through the one injected repository. Methods that return suppliers
 * map entities to SupplierDto with SupplierMapper. Each method wraps its outcome in a
 * FluentResults result converted to ResultDto, and catches any exception to return it as a failed
 * result carrying the exception message instead of throwing.
 */
using FluentResults;
using Melteria.Inventory.Localization;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.Suppliers;

/// <summary>
/// Every method needs this policy, and a method with its own Authorize attribute must also satisfy
/// that narrower policy.
/// </summary>
[Authorize("Inventory.Suppliers")]
public class SupplierAppService : ApplicationService, ISupplierAppService
{
    private readonly IRepository<SupplierEntity, Guid> _repository;

    public SupplierAppService(IRepository<SupplierEntity, Guid> repository)
    {
        _repository = repository;

        // Points the base class's localizer at InventoryResource for text this service resolves.
        LocalizationResource = typeof(InventoryResource);
    }

    public async Task<ResultDto<PagedResultDto<SupplierDto>>> GetListAsync(SupplierGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();

            // A null, empty or whitespace-only FilterText skips filtering. Otherwise a supplier
            // matches when its name, contact person or phone contains the text.
            if (!string.IsNullOrWhiteSpace(input.FilterText))
                query = query.Where(x =>
                    x.Name.Contains(input.FilterText) ||
                    x.ContactPerson.Contains(input.FilterText) ||
                    x.Phone.Contains(input.FilterText));

            // Only an explicit true narrows to active suppliers, so null or false leaves inactive
            // ones in the results.
            if (input.OnlyActive == true)
                query = query.Where(x => x.IsActive);

            // Counted after filtering but before paging, so the total covers every match. For
            // example, 57 matches with SkipCount 20 and MaxResultCount 10 return the 21st to 30th
            // suppliers by name, with a total of 57.
            var totalCount = await query.CountAsync();

            // Ordering is applied before Skip and Take so that consecutive pages follow name
            // order.
            var entities = await query
                .OrderBy(x => x.Name)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            return Result.Ok(new PagedResultDto<SupplierDto>(
                totalCount, SupplierMapper.ToDto(entities))).ToResultDto();
        }
        catch (Exception ex)
        {
            // The failure carries only the exception message, and callers read it from the
            // ResultDto.
            return Result.Fail<PagedResultDto<SupplierDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<SupplierDto>> GetAsync(Guid id)
    {
        try
        {
            // A missing id makes the repository throw, which the catch turns into a failed result.
            var entity = await _repository.GetAsync(id);
            return Result.Ok(SupplierMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<SupplierDto>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<List<SupplierDto>>> GetLookupAsync()
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            // Not paged: returns every active supplier sorted by name, for use in selection lists.
            var entities = await query.Where(x => x.IsActive)
                .OrderBy(x => x.Name)
                .ToListAsync();
            return Result.Ok(SupplierMapper.ToDto(entities)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<List<SupplierDto>>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Suppliers.Create")]
    public async Task<ResultDto<SupplierDto>> CreateAsync(CreateUpdateSupplierDto input)
    {
        try
        {
            // The id comes from the service's GuidGenerator rather than from the input. Any
            // exception thrown while building the entity ends in the failed result below.
            var entity = SupplierEntity.Create(new Args.Suppliers.CreateSupplierArgs
            {
                Id = GuidGenerator.Create(),
                Name = input.Name,
                ContactPerson = input.ContactPerson,
                Phone = input.Phone,
                Email = input.Email,
                Address = input.Address,
                DefaultPrice = input.DefaultPrice,
                LeadTimeDays = input.LeadTimeDays,
                PaymentTerms = input.PaymentTerms,
                IsActive = input.IsActive,
            });

            // autoSave writes the row right away, so a database error surfaces inside this try
            // block.
            await _repository.InsertAsync(entity, autoSave: true);
            return Result.Ok(SupplierMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<SupplierDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Suppliers.Edit")]
    public async Task<ResultDto<SupplierDto>> UpdateAsync(Guid id, CreateUpdateSupplierDto input)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // Overwrites all the listed fields from the input in one call, including IsActive.
            entity.Update(
                input.Name, input.ContactPerson, input.Phone, input.Email, input.Address,
                input.DefaultPrice, input.LeadTimeDays, input.PaymentTerms, input.IsActive);
            // Saves the changed entity immediately, so the returned DTO matches what was
            // persisted.
            await _repository.UpdateAsync(entity, autoSave: true);
            return Result.Ok(SupplierMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<SupplierDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Suppliers.Delete")]
    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            await _repository.DeleteAsync(id);
            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Suppliers.Edit")]
    public async Task<ResultDto<SupplierDto>> AddAttachmentAsync(Guid id, SupplierAttachmentDto input)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // The attachment value object is tied to this supplier's id together with the given
            // file id and name.
            entity.AddAttachment(SupplierAttachedFileValueObject.Create(entity.Id, input.FileId, input.FileName));
            await _repository.UpdateAsync(entity, autoSave: true);
            return Result.Ok(SupplierMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<SupplierDto>(ex.Message).ToResultDto();
        }
    }

    [Authorize("Inventory.Suppliers.Edit")]
    public async Task<ResultDto<SupplierDto>> RemoveAttachmentAsync(Guid id, Guid fileId)
    {
        try
        {
            var entity = await _repository.GetAsync(id);
            // The attachment to remove is chosen by file id, and the supplier is saved again
            // afterward.
            entity.RemoveAttachment(fileId);
            await _repository.UpdateAsync(entity, autoSave: true);
            return Result.Ok(SupplierMapper.ToDto(entity)).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<SupplierDto>(ex.Message).ToResultDto();
        }
    }
}
