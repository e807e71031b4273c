using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.StockCounts;

/// <summary>
/// Query-based enforcement of the per-branch count lock: a branch is blocked while it
/// has any StockCountEntity that is not cancelled.
/// </summary>
public class InventoryCountLock : IInventoryCountLock, ITransientDependency
{
    private readonly IRepository<StockCountEntity, Guid> _countRepository;

    public InventoryCountLock(IRepository<StockCountEntity, Guid> countRepository)
    {
        _countRepository = countRepository;
    }

    public async Task EnsureBranchNotCountingAsync(Guid branchId)
    {
        var query = await _countRepository.GetQueryableAsync();
        var hasOpenCount = await query.AnyAsync(x =>
            x.BranchId == branchId &&
            x.Status == StockCountStatus.Counting);

        if (hasOpenCount)
        {
            throw new BusinessException("Inventory:BranchCountInProgress");
        }
    }
}
