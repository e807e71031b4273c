/*
 * Contract for paging, reading and deleting stock lots; it has no create or update call, and
 * StockConsumptionService changes lot quantities directly.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.StockLots;

public interface IStockLotAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<StockLotDto>>> GetListAsync(StockLotGetListDto input);
    Task<ResultDto<StockLotDto>> GetAsync(Guid id);
    Task<ResultDto> DeleteAsync(Guid id);
}
