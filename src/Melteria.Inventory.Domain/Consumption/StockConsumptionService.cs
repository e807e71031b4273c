/*
 * Turns a performed order service into stock issues and can undo them. DecrementAsync picks the
 * service's bill of materials for the branch, falling back to the branch-less one. For each bill
 * line it drains the branch's lots, earliest expiry first, writing one Issue per lot it touches
 * and a lot-less Issue for any shortfall. Reversal finds automatic, still-Applied movements for an
 * order service or order, returns the quantity to the lot, writes a Receipt counter-movement and
 * marks the original Reversed. Every write saves immediately.
 */
using System.Linq.Expressions;
using Melteria.Inventory.Args.StockMovements;
using Melteria.Inventory.Domain.ServiceBoms;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Melteria.Inventory.Consumption;

public class StockConsumptionService : IStockConsumptionService, ITransientDependency
{
    private readonly IRepository<ServiceBomEntity, Guid> _bomRepository;
    private readonly IRepository<StockLotEntity, Guid> _lotRepository;
    private readonly IRepository<StockMovementEntity, Guid> _movementRepository;
    private readonly IGuidGenerator _guidGenerator;

    public StockConsumptionService(
        IRepository<ServiceBomEntity, Guid> bomRepository,
        IRepository<StockLotEntity, Guid> lotRepository,
        IRepository<StockMovementEntity, Guid> movementRepository,
        IGuidGenerator guidGenerator)
    {
        _bomRepository = bomRepository;
        _lotRepository = lotRepository;
        _movementRepository = movementRepository;
        _guidGenerator = guidGenerator;
    }

    public async Task DecrementAsync(Guid orderServiceId, Guid orderId, Guid serviceId, Guid branchId)
    {
        var bomQuery = await _bomRepository.GetQueryableAsync();
        // The branch's own bill wins, and the branch-less bill is the fallback; with no ordering
        // applied, FirstOrDefaultAsync takes whichever match the database returns first.
        var bom = await bomQuery.FirstOrDefaultAsync(x => x.ServiceId == serviceId && x.BranchId == branchId)
            ?? await bomQuery.FirstOrDefaultAsync(x => x.ServiceId == serviceId && x.BranchId == null);
        // With no bill, the service consumes nothing and nothing is written.
        if (bom == null)
            return;

        foreach (var line in bom.Lines)
        {
            var lotQuery = await _lotRepository.GetQueryableAsync();
            // Only this branch's lots of the consumable that still hold stock are read. Because
            // false sorts before true, dated lots come first by earliest expiry and undated lots
            // come last.
            var lots = await lotQuery
                .Where(x => x.BranchId == branchId && x.ConsumableId == line.ConsumableId && x.OnHandQuantity > 0)
                .OrderBy(x => x.ExpiryDate == null)
                .ThenBy(x => x.ExpiryDate)
                .ToListAsync();

            var remaining = line.Quantity;
            foreach (var lot in lots)
            {
                if (remaining <= 0)
                    break;
                // Example: a line of 5 against lots of 3 and 4 takes 3, then 2, leaving the second
                // lot at 2 and writing Issue movements of 3 and 2.
                var take = Math.Min(remaining, lot.OnHandQuantity);
                lot.Decrease(take);
                await _lotRepository.UpdateAsync(lot, autoSave: true);
                await InsertMovementAsync(line.ConsumableId, lot.Id, branchId, StockMovementType.Issue, take, orderServiceId, orderId, true);
                remaining -= take;
            }

            // A shortfall is still written, as an Issue with no lot; needing 5 with only 3 on hand
            // adds a lot-less Issue of 2.
            if (remaining > 0)
                await InsertMovementAsync(line.ConsumableId, null, branchId, StockMovementType.Issue, remaining, orderServiceId, orderId, true);
        }
    }

    public Task ReverseByOrderServiceAsync(Guid orderServiceId) => ReverseAsync(x => x.OrderServiceId == orderServiceId);

    public Task ReverseByOrderAsync(Guid orderId) => ReverseAsync(x => x.OrderId == orderId);

    private async Task ReverseAsync(Expression<Func<StockMovementEntity, bool>> predicate)
    {
        var movementQuery = await _movementRepository.GetQueryableAsync();
        // Counter-movements are written with IsAutoDecrement false, so they never match this query
        // themselves.
        var movements = await movementQuery
            .Where(predicate)
            .Where(x => x.IsAutoDecrement && x.Status == StockMovementStatus.Applied)
            .ToListAsync();

        foreach (var movement in movements)
        {
            // A lot-less shortfall issue has no stock to put back, so only its movement records
            // change.
            if (movement.LotId.HasValue)
            {
                var lotQuery = await _lotRepository.GetQueryableAsync();
                // IgnoreQueryFilters drops EF Core global query filters, so a lot they would hide
                // is still found. A lot that is not found is skipped, but the movement is still
                // reversed below.
                var lot = await lotQuery.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == movement.LotId.Value);
                if (lot != null)
                {
                    lot.Increase(movement.Qty);
                    await _lotRepository.UpdateAsync(lot, autoSave: true);
                }
            }

            // The counter-movement is a Receipt of the same quantity, lot and order links, flagged
            // as non-automatic.
            var reversal = await InsertMovementAsync(movement.ConsumableId, movement.LotId, movement.BranchId,
                StockMovementType.Receipt, movement.Qty, movement.OrderServiceId, movement.OrderId, false);
            movement.MarkReversed(reversal.Id);
            await _movementRepository.UpdateAsync(movement, autoSave: true);
        }
    }

    /// <summary>
    /// Each movement written here gets a fresh IGuidGenerator id and Status Applied, with Reason
    /// and the cost fields left unset.
    /// </summary>
    private Task<StockMovementEntity> InsertMovementAsync(Guid consumableId, Guid? lotId, Guid branchId,
        StockMovementType type, decimal qty, Guid? orderServiceId, Guid? orderId, bool isAutoDecrement)
        => _movementRepository.InsertAsync(StockMovementEntity.Create(new CreateStockMovementArgs
        {
            Id = _guidGenerator.Create(),
            ConsumableId = consumableId,
            LotId = lotId,
            BranchId = branchId,
            Type = type,
            Qty = qty,
            OrderServiceId = orderServiceId,
            OrderId = orderId,
            IsAutoDecrement = isAutoDecrement,
            Status = StockMovementStatus.Applied
        }), autoSave: true);
}
