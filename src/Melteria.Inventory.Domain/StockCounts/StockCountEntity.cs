/*
 * Holds a stock count of one branch, created in Counting. Notes, lines and counted quantities
 * change only while it is Counting. Close moves it to Closed, after which each of these methods,
 * Close included, throws the same business exception.
 */
using Melteria.Inventory.Args.StockCounts;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.StockCounts;

public class StockCountEntity : CreationAuditedAggregateRoot<Guid>
{
    private readonly List<StockCountLine> _lines = new();

    public Guid BranchId { get; private set; }
    public StockCountStatus Status { get; private set; }
    public string Notes { get; private set; }
    public IReadOnlyCollection<StockCountLine> Lines => _lines;

    private StockCountEntity()
    {
    }

    public static StockCountEntity Create(CreateStockCountArgs args) => new()
    {
        Id = args.Id,
        BranchId = args.BranchId,
        Notes = args.Notes,
        Status = StockCountStatus.Counting
    };

    public void UpdateNotes(string notes)
    {
        EnsureCounting();
        Notes = notes;
    }

    public void SetLines(IEnumerable<StockCountLine> lines)
    {
        EnsureCounting();
        _lines.Clear();
        _lines.AddRange(lines);
    }

    public void SetCountedQty(Guid lineId, decimal countedQty)
    {
        EnsureCounting();
        // The status check runs before the lookup, so a closed count throws the business exception
        // even for an unknown lineId. While counting, an unknown id throws
        // InvalidOperationException from First.
        _lines.First(x => x.Id == lineId).SetCountedQty(countedQty);
    }

    public void Close()
    {
        EnsureCounting();
        Status = StockCountStatus.Closed;
    }

    private void EnsureCounting()
    {
        if (Status != StockCountStatus.Counting)
            throw new BusinessException("Inventory:StockCountNotCounting");
    }
}
