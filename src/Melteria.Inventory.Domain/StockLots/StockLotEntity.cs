/*
 * Models one lot of a consumable at a branch, with its on-hand quantity and a weighted average
 * unit cost. Create copies CreateStockLotArgs field by field and does not set TenantId, the audit
 * fields or IsArchived. Increase, IncreaseWithCost and Decrease each reject a zero or negative
 * amount first. Decrease also refuses to take more than is on hand. Every refusal throws a
 * BusinessException with an Inventory error code.
 */
using Melteria.Inventory.Args.StockLots;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Inventory.StockLots;

public class StockLotEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid ConsumableId { get; private set; }
    public Guid BranchId { get; private set; }
    public string LotNumber { get; private set; }
    public DateTime? ExpiryDate { get; private set; }
    public decimal OnHandQuantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public bool IsArchived { get; private set; }

    private StockLotEntity()
    {
    }

    public static StockLotEntity Create(CreateStockLotArgs args) => new()
    {
        Id = args.Id,
        ConsumableId = args.ConsumableId,
        BranchId = args.BranchId,
        LotNumber = args.LotNumber,
        ExpiryDate = args.ExpiryDate,
        OnHandQuantity = args.OnHandQuantity,
        UnitCost = args.UnitCost
    };

    public void Increase(decimal qty)
    {
        EnsurePositive(qty);
        OnHandQuantity += qty;
    }

    public void IncreaseWithCost(decimal qty, decimal unitCost)
    {
        EnsurePositive(qty);
        // Weighted average of the old and new cost, computed before the quantity changes: 10 on
        // hand at 2.00 plus 5 at 3.50 gives (20 + 17.5) / 15 = 2.50.
        UnitCost = (OnHandQuantity * UnitCost + qty * unitCost) / (OnHandQuantity + qty);
        OnHandQuantity += qty;
    }

    public void Decrease(decimal qty)
    {
        EnsurePositive(qty);
        if (qty > OnHandQuantity)
            throw new BusinessException("Inventory:InsufficientStock");
        OnHandQuantity -= qty;
    }

    public void Archive() => IsArchived = true;

    private static void EnsurePositive(decimal qty)
    {
        if (qty <= 0m)
            throw new BusinessException("Inventory:QuantityMustBePositive");
    }
}
