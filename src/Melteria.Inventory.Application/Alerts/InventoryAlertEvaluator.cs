/*
 * Produces two kinds of inventory alert from repository data: low-stock alerts for carried branch
 * consumables and expiry alerts for stock lots with quantity remaining. Each public method narrows
 * its source query by an optional branch filter and materializes a small projection. It then
 * evaluates each row in memory. Both methods enrich alerts from a shared lookup of every
 * consumable's SKU, name, unit and expiry lead days. An empty candidate list returns before that
 * lookup is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.StockLots;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace Melteria.Inventory.Alerts;

public class InventoryAlertEvaluator : IInventoryAlertEvaluator, ITransientDependency
{
    private readonly IRepository<StockLotEntity, Guid> _lotRepository;
    private readonly IRepository<BranchConsumableEntity, Guid> _branchConsumableRepository;
    private readonly IRepository<ConsumableEntity, Guid> _consumableRepository;
    private readonly IClock _clock;

    public InventoryAlertEvaluator(
        IRepository<StockLotEntity, Guid> lotRepository,
        IRepository<BranchConsumableEntity, Guid> branchConsumableRepository,
        IRepository<ConsumableEntity, Guid> consumableRepository,
        IClock clock)
    {
        _lotRepository = lotRepository;
        _branchConsumableRepository = branchConsumableRepository;
        _consumableRepository = consumableRepository;
        _clock = clock;
    }

    /// <summary>
    /// A branch filter of null evaluates every branch; otherwise lots and configurations are both
    /// restricted to that branch so their keys still line up.
    /// </summary>
    public async Task<List<LowStockAlertDto>> GetLowStockAsync(Guid? branchFilter)
    {
        var bcQuery = await _branchConsumableRepository.GetQueryableAsync();
        bcQuery = bcQuery.Where(bc => bc.IsCarried);
        if (branchFilter.HasValue)
        {
            bcQuery = bcQuery.Where(bc => bc.BranchId == branchFilter.Value);
        }

        var configured = await bcQuery
            .Select(bc => new
            {
                bc.TenantId,
                bc.BranchId,
                bc.ConsumableId,
                bc.MinThreshold
            })
            .ToListAsync();

        // Returning early skips both the lot aggregation and the consumable lookup when nothing is
        // configured.
        if (configured.Count == 0)
        {
            return [];
        }

        var lotQuery = await _lotRepository.GetQueryableAsync();
        if (branchFilter.HasValue)
        {
            lotQuery = lotQuery.Where(l => l.BranchId == branchFilter.Value);
        }

        // Aggregates on-hand in the database across every lot of a branch and consumable pair,
        // regardless of expiry, so each pair yields one total.
        var onHandByBranchConsumable = await lotQuery
            .GroupBy(l => new { l.BranchId, l.ConsumableId })
            .Select(g => new
            {
                g.Key.BranchId,
                g.Key.ConsumableId,
                OnHand = g.Sum(x => x.OnHandQuantity)
            })
            .ToListAsync();

        var onHandMap = onHandByBranchConsumable.ToDictionary(
            s => (s.BranchId, s.ConsumableId),
            s => s.OnHand);

        var consumableInfoMap = await GetConsumableInfoMapAsync();

        var alerts = new List<LowStockAlertDto>();
        foreach (var bc in configured)
        {
            // A configured pair with no lots counts as zero on hand. The comparison is inclusive:
            // with threshold 5 and on hand 5 an alert is raised, with on hand 5.5 it is not.
            var onHand = onHandMap.TryGetValue((bc.BranchId, bc.ConsumableId), out var v) ? v : 0m;
            if (onHand > bc.MinThreshold)
            {
                continue;
            }

            // If the consumable is absent from the lookup, info stays the default tuple, so SKU,
            // name and unit come out null.
            consumableInfoMap.TryGetValue(bc.ConsumableId, out var info);

            alerts.Add(new LowStockAlertDto
            {
                TenantId = bc.TenantId,
                BranchId = bc.BranchId,
                ConsumableId = bc.ConsumableId,
                ConsumableSku = info.Sku,
                ConsumableName = info.Name,
                UoM = info.UoM,
                OnHand = onHand,
                MinThreshold = bc.MinThreshold
            });
        }

        return alerts;
    }

    /// <summary>
    /// Only lots that have an expiry date and positive on-hand quantity are candidates;
    /// already-expired lots still qualify and report negative days to expiry.
    /// </summary>
    public async Task<List<ExpiringLotAlertDto>> GetExpiringAsync(Guid? branchFilter)
    {
        var lotQuery = await _lotRepository.GetQueryableAsync();
        lotQuery = lotQuery.Where(l => l.ExpiryDate != null && l.OnHandQuantity > 0);
        if (branchFilter.HasValue)
        {
            lotQuery = lotQuery.Where(l => l.BranchId == branchFilter.Value);
        }

        var candidates = await lotQuery
            .Select(l => new
            {
                l.TenantId,
                l.Id,
                l.BranchId,
                l.ConsumableId,
                l.LotNumber,
                l.ExpiryDate,
                l.OnHandQuantity
            })
            .ToListAsync();

        if (candidates.Count == 0)
        {
            return [];
        }

        var consumableInfoMap = await GetConsumableInfoMapAsync();
        // Time of day is dropped from both today and the expiry date so the window is counted in
        // whole calendar days.
        var today = _clock.Now.Date;
        var alerts = new List<ExpiringLotAlertDto>();

        foreach (var c in candidates)
        {
            consumableInfoMap.TryGetValue(c.ConsumableId, out var info);
            var leadDays = info.LeadDays;
            var expiryDate = c.ExpiryDate!.Value.Date;
            // A lot alerts once its expiry falls within the consumable's lead days. With lead 14
            // and expiry 10 days away it alerts with DaysToExpiry 10; with lead 7 it is skipped. A
            // consumable missing from the lookup uses lead 0, so only lots expiring today or
            // earlier alert.
            if (expiryDate > today.AddDays(leadDays))
            {
                continue;
            }

            alerts.Add(new ExpiringLotAlertDto
            {
                TenantId = c.TenantId,
                BranchId = c.BranchId,
                ConsumableId = c.ConsumableId,
                ConsumableSku = info.Sku,
                ConsumableName = info.Name,
                UoM = info.UoM,
                LotId = c.Id,
                LotNumber = c.LotNumber,
                ExpiryDate = expiryDate,
                DaysToExpiry = (expiryDate - today).Days,
                OnHandQuantity = c.OnHandQuantity
            });
        }

        return alerts;
    }

    /// <summary>
    /// Loads every consumable without filtering and keys the projection by Id, giving both alert
    /// methods constant-time enrichment per row.
    /// </summary>
    private async Task<Dictionary<Guid, (string Sku, string Name, string UoM, int LeadDays)>> GetConsumableInfoMapAsync()
    {
        var query = await _consumableRepository.GetQueryableAsync();
        var items = await query
            .Select(c => new
            {
                c.Id,
                c.Sku,
                c.Name,
                c.UoM,
                c.ExpiryAlertLeadDays
            })
            .ToListAsync();

        return items.ToDictionary(
            c => c.Id,
            c => (c.Sku, c.Name, c.UoM, c.ExpiryAlertLeadDays));
    }
}
