/*
 * Contract for paged listing, reading, creating, updating and deleting consumables, each result
 * wrapped in ResultDto; UpdateAsync takes the target id apart from the shared create/update input.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.Consumables;

public interface IConsumableAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<ConsumableDto>>> GetListAsync(ConsumableGetListDto input);
    Task<ResultDto<ConsumableDto>> GetAsync(Guid id);
    Task<ResultDto<ConsumableDto>> CreateAsync(CreateUpdateConsumableDto input);
    Task<ResultDto<ConsumableDto>> UpdateAsync(Guid id, CreateUpdateConsumableDto input);
    Task<ResultDto> DeleteAsync(Guid id);
}
