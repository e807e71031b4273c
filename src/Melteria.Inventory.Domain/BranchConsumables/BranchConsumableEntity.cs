/*
 * Aggregate holding one consumable's settings at one branch: a minimum threshold and whether the
 * branch carries the item. Create fixes the branch and consumable ids and does not set TenantId.
 * Afterwards, UpdateSettings is the only public way to change the two settings, and it replaces
 * both at once.
 */
using Melteria.Inventory.Args.BranchConsumables;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Inventory.BranchConsumables;

public class BranchConsumableEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid ConsumableId { get; private set; }
    public decimal MinThreshold { get; private set; }
    public bool IsCarried { get; private set; }

    private BranchConsumableEntity()
    {
    }

    public static BranchConsumableEntity Create(CreateBranchConsumableArgs args) => new()
    {
        Id = args.Id,
        BranchId = args.BranchId,
        ConsumableId = args.ConsumableId,
        MinThreshold = args.MinThreshold,
        IsCarried = args.IsCarried
    };

    public void UpdateSettings(decimal minThreshold, bool isCarried)
    {
        MinThreshold = minThreshold;
        IsCarried = isCarried;
    }
}
