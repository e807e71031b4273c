/*
 * Contract for CRUD on per-branch consumable settings; every call returns its payload inside
 * ResultDto, and GetListAsync pages through the PagedResultRequestDto fields of its filter.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.BranchConsumables;

public interface IBranchConsumableAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<BranchConsumableDto>>> GetListAsync(BranchConsumableGetListDto input);
    Task<ResultDto<BranchConsumableDto>> GetAsync(Guid id);
    Task<ResultDto<BranchConsumableDto>> CreateAsync(CreateUpdateBranchConsumableDto input);
    Task<ResultDto<BranchConsumableDto>> UpdateAsync(Guid id, CreateUpdateBranchConsumableDto input);
    Task<ResultDto> DeleteAsync(Guid id);
}
