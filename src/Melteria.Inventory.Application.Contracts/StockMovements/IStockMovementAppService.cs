/*
 * Contract for recording stock movements (receive, issue, adjust, transfer and reverse) plus a
 * paged history. Issue and transfer return lists, so one request may yield several movements.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.StockMovements;

public interface IStockMovementAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<StockMovementDto>>> GetListAsync(StockMovementGetListDto input);
    Task<ResultDto<StockMovementDto>> ReceiveAsync(ReceiveStockDto input);
    Task<ResultDto<List<StockMovementDto>>> IssueAsync(IssueStockDto input);
    Task<ResultDto<StockMovementDto>> AdjustAsync(AdjustStockDto input);
    Task<ResultDto<List<StockMovementDto>>> TransferAsync(TransferStockDto input);
    Task<ResultDto<StockMovementDto>> ReverseAsync(ReverseStockMovementDto input);
}
