/*
 * Contract for CRUD on service bills of materials, which list the consumables and quantities one
 * service uses; each result is wrapped in ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.ServiceBoms;

public interface IServiceBomAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<ServiceBomDto>>> GetListAsync(ServiceBomGetListDto input);
    Task<ResultDto<ServiceBomDto>> GetAsync(Guid id);
    Task<ResultDto<ServiceBomDto>> CreateAsync(CreateUpdateServiceBomDto input);
    Task<ResultDto<ServiceBomDto>> UpdateAsync(Guid id, CreateUpdateServiceBomDto input);
    Task<ResultDto> DeleteAsync(Guid id);
}
