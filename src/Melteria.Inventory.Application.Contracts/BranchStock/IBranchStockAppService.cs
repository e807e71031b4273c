/*
 * Contract for paging, reading, creating and deleting branch stock records, each wrapped in
 * ResultDto; it offers no update operation.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.BranchStock;

public interface IBranchStockAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<BranchStockDto>>> GetListAsync(BranchStockGetListDto input);
    Task<ResultDto<BranchStockDto>> GetAsync(Guid id);
    Task<ResultDto<BranchStockDto>> CreateAsync(CreateUpdateBranchStockDto input);
    Task<ResultDto> DeleteAsync(Guid id);
}
