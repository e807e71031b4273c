/*
 * Contract for the purchase-order lifecycle: CRUD, an approval round in which the submitter names
 * the approvers, approve or reject, line-by-line receiving, closing, file attachments, and
 * drafting an order from a low-stock alert.
 */
using Melteria.Shared.Common;
using Melteria.Shared.Contracts.PurchaseOrders;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.PurchaseOrders;

public interface IPurchaseOrderAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<PurchaseOrderDto>>> GetListAsync(PurchaseOrderGetListDto input);
    Task<ResultDto<PurchaseOrderDto>> GetAsync(Guid id);
    Task<ResultDto<PurchaseOrderDto>> CreateAsync(CreateUpdatePurchaseOrderDto input);
    Task<ResultDto<PurchaseOrderDto>> UpdateAsync(Guid id, CreateUpdatePurchaseOrderDto input);
    Task<ResultDto> DeleteAsync(Guid id);
    /// <summary>
    /// Lists the users who may be named in SubmitPurchaseOrderForApprovalDto.ApproverUserIds.
    /// </summary>
    Task<ResultDto<List<PoApproverDto>>> GetEligibleApproversAsync();
    Task<ResultDto<PurchaseOrderDto>> SubmitForApprovalAsync(Guid id, SubmitPurchaseOrderForApprovalDto input);
    Task<ResultDto<PurchaseOrderDto>> ApproveAsync(Guid id);
    Task<ResultDto<PurchaseOrderDto>> RejectAsync(Guid id, RejectPurchaseOrderDto input);
    Task<ResultDto<PurchaseOrderDto>> CloseAsync(Guid id);
    /// <summary>
    /// Receives one line per call; the input names the line, the quantity and an optional lot
    /// number and expiry.
    /// </summary>
    Task<ResultDto<PurchaseOrderDto>> ReceiveLineAsync(Guid id, ReceivePurchaseOrderLineDto input);
    Task<ResultDto<PurchaseOrderDto>> CreateFromLowStockAsync(CreatePurchaseOrderFromAlertDto input);
    Task<ResultDto<PurchaseOrderDto>> AddAttachmentAsync(Guid id, PurchaseOrderAttachmentDto input);
    Task<ResultDto<PurchaseOrderDto>> RemoveAttachmentAsync(Guid id, Guid fileId);
}
