/*
 * Shapes for physical stock counts. A count belongs to one branch and is either Counting or
 * Closed. Each line records a consumable, optionally a lot, the system quantity captured as a
 * snapshot, the counted quantity and their variance. The inputs create a count with lines or set
 * one line's counted quantity.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.StockCounts;

public class StockCountDto
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public StockCountStatus Status { get; set; }
    public string Notes { get; set; }
    public DateTime CreationTime { get; set; }
    public List<StockCountLineDto> Lines { get; set; } = [];
}

public class StockCountLineDto
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public string ConsumableName { get; set; }
    public string ConsumableSku { get; set; }
    public Guid? LotId { get; set; }
    public string LotNumber { get; set; }
    public decimal SystemQtySnapshot { get; set; }
    public decimal CountedQty { get; set; }
    public decimal Variance { get; set; }
}

public class StockCountGetListDto : PagedResultRequestDto
{
    public Guid? BranchId { get; set; }
    public StockCountStatus? Status { get; set; }
}

public class CreateUpdateStockCountDto
{
    public Guid BranchId { get; set; }
    public string Notes { get; set; }
    public List<CreateUpdateStockCountLineDto> Lines { get; set; } = [];
}

public class CreateUpdateStockCountLineDto
{
    public Guid ConsumableId { get; set; }
    /// <summary>
    /// A null LotId records the count for the consumable without tying the line to a lot.
    /// </summary>
    public Guid? LotId { get; set; }
    public decimal CountedQty { get; set; }
}

public class SetCountedQtyDto
{
    public Guid LineId { get; set; }
    public decimal CountedQty { get; set; }
}
