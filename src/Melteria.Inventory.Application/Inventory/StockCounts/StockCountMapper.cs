/*
 * Converts stock count entities to DTOs, filling each line's consumable name, SKU and lot number
 * from lookup dictionaries the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melteria.Inventory.StockCounts;

public static class StockCountMapper
{
    /// <summary>
    /// Either lookup may be null or lack a key; the matching field is then null instead of an
    /// error. A line without a lot id never gets a lot number, and a found consumable supplies both
    /// name and SKU from the same entry.
    /// </summary>
    public static StockCountDto ToDto(
        StockCountEntity e,
        IReadOnlyDictionary<Guid, (string Name, string Sku)>? consumables,
        IReadOnlyDictionary<Guid, string>? lotNumbers) =>
        new()
        {
            Id = e.Id,
            BranchId = e.BranchId,
            Status = e.Status,
            Notes = e.Notes,
            CreationTime = e.CreationTime,
            Lines = e.Lines.Select(l => new StockCountLineDto
            {
                Id = l.Id,
                ConsumableId = l.ConsumableId,
                ConsumableName = consumables != null && consumables.TryGetValue(l.ConsumableId, out var c) ? c.Name : null!,
                ConsumableSku = consumables != null && consumables.TryGetValue(l.ConsumableId, out var cc) ? cc.Sku : null!,
                LotId = l.LotId,
                LotNumber = l.LotId.HasValue && lotNumbers != null && lotNumbers.TryGetValue(l.LotId.Value, out var lot) ? lot : null!,
                SystemQtySnapshot = l.SystemQtySnapshot,
                CountedQty = l.CountedQty,
                Variance = l.Variance
            }).ToList()
        };

    /// <summary>
    /// Applies the same lookups to every count and keeps the input order.
    /// </summary>
    public static List<StockCountDto> ToDto(
        IEnumerable<StockCountEntity> list,
        IReadOnlyDictionary<Guid, (string Name, string Sku)>? consumables,
        IReadOnlyDictionary<Guid, string>? lotNumbers) =>
        list.Select(e => ToDto(e, consumables, lotNumbers)).ToList();
}
