/*
 * Contract for stock counts: CRUD, setting the counted quantity of one line while counting, and
 * closing the count. Results come wrapped in ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.StockCounts;

public interface IStockCountAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<StockCountDto>>> GetListAsync(StockCountGetListDto input);
    Task<ResultDto<StockCountDto>> GetAsync(Guid id);
    Task<ResultDto<StockCountDto>> CreateAsync(CreateUpdateStockCountDto input);
    Task<ResultDto<StockCountDto>> UpdateAsync(Guid id, CreateUpdateStockCountDto input);
    Task<ResultDto> DeleteAsync(Guid id);
    /// <summary>
    /// Takes the count id plus, in SetCountedQtyDto, the line id and its new counted quantity.
    /// </summary>
    Task<ResultDto<StockCountDto>> SetCountedQtyAsync(Guid id, SetCountedQtyDto input);
    Task<ResultDto<StockCountDto>> CloseAsync(Guid id);
}
