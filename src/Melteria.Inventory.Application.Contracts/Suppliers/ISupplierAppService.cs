/*
 * Contract for supplier records: paged listing, an unpaged lookup list, CRUD, and adding or
 * removing file attachments by file id. The attachment calls return the updated supplier inside
 * ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.Suppliers;

public interface ISupplierAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<SupplierDto>>> GetListAsync(SupplierGetListDto input);
    Task<ResultDto<SupplierDto>> GetAsync(Guid id);
    Task<ResultDto<List<SupplierDto>>> GetLookupAsync();
    Task<ResultDto<SupplierDto>> CreateAsync(CreateUpdateSupplierDto input);
    Task<ResultDto<SupplierDto>> UpdateAsync(Guid id, CreateUpdateSupplierDto input);
    Task<ResultDto> DeleteAsync(Guid id);
    Task<ResultDto<SupplierDto>> AddAttachmentAsync(Guid id, SupplierAttachmentDto input);
    Task<ResultDto<SupplierDto>> RemoveAttachmentAsync(Guid id, Guid fileId);
}
