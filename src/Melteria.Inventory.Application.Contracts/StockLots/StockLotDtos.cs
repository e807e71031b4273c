/*
 * Shapes for stock lots: each lot holds the on-hand quantity of one consumable at one branch, with
 * a lot number and an optional expiry. The list filter narrows by text, branch or consumable.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.StockLots;

public class StockLotDto
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public string ConsumableName { get; set; }
    public string Uom { get; set; }
    public Guid BranchId { get; set; }
    public string LotNumber { get; set; }
    /// <summary>
    /// Null means no expiry; StockConsumptionService draws lots like this after every dated lot.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public decimal OnHandQuantity { get; set; }
}

public class StockLotGetListDto : PagedResultRequestDto
{
    public string FilterText { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? ConsumableId { get; set; }
}
