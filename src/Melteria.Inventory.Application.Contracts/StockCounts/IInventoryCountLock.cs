using System;
using System.Threading.Tasks;

namespace Melteria.Inventory.StockCounts;

public interface IInventoryCountLock
{
    /// <summary>
    /// Ensures a wizard session isn't in Counting state for the given branch.
    /// </summary>
    Task EnsureBranchNotCountingAsync(Guid branchId);
}
