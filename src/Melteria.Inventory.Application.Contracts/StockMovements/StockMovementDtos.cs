/*
 * Shapes for stock movements and the requests that create them. The read model records type,
 * quantity, status and, for automatic decrements, the order and order-service ids. Each request
 * names a consumable and a reason; receipts and transfers name the lot to receive into, and
 * adjustments name the lot to correct.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.StockMovements;

public class StockMovementDto
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid? LotId { get; set; }
    public Guid BranchId { get; set; }
    public StockMovementType Type { get; set; }
    /// <summary>
    /// In movements written by StockConsumptionService, Qty is positive and Type gives the
    /// direction: Issue for consumption and Receipt for its reversal.
    /// </summary>
    public decimal Qty { get; set; }
    public string Reason { get; set; }
    public Guid? OrderServiceId { get; set; }
    public Guid? OrderId { get; set; }
    /// <summary>
    /// True for movements written by StockConsumptionService.DecrementAsync; its reverse calls undo
    /// only automatic movements that are still Applied.
    /// </summary>
    public bool IsAutoDecrement { get; set; }
    public StockMovementStatus Status { get; set; }
    public DateTime CreationTime { get; set; }
}

public class StockMovementGetListDto : PagedResultRequestDto
{
    public Guid? BranchId { get; set; }
    public Guid? ConsumableId { get; set; }
    public StockMovementType? Type { get; set; }
}

public class ReceiveStockDto
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public string Reason { get; set; }
}

public class IssueStockDto
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal Qty { get; set; }
    public string Reason { get; set; }
}

public class AdjustStockDto
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid LotId { get; set; }
    public decimal NewQuantity { get; set; }
    public string Reason { get; set; }
}

public class TransferStockDto
{
    public Guid SourceBranchId { get; set; }
    public Guid DestinationBranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal Qty { get; set; }
    public string DestinationLotNumber { get; set; }
    public DateTime? DestinationExpiryDate { get; set; }
    public string Reason { get; set; }
}

public class ReverseStockMovementDto
{
    public Guid MovementId { get; set; }
    public string Reason { get; set; }
}
