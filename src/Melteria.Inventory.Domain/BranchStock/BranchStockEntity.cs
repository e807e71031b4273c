/*
 * Aggregate pairing a branch id with its name. It has no tenant id, and it exposes only Create, so
 * code outside the class cannot change either value once it is built.
 */
using Melteria.Inventory.Args.BranchStock;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.BranchStock;

public class BranchStockEntity : CreationAuditedAggregateRoot<Guid>
{
    public Guid BranchId { get; private set; }
    public string BranchName { get; private set; }

    private BranchStockEntity()
    {
    }

    public static BranchStockEntity Create(CreateBranchStockArgs args) => new()
    {
        Id = args.Id,
        BranchId = args.BranchId,
        BranchName = args.BranchName
    };
}
