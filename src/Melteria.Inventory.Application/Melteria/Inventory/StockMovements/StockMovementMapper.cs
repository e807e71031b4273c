/*
 * Turns stock movement entities into DTOs, either one entity or a whole sequence, copying values
 * field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melteria.Inventory.StockMovements;

public static class StockMovementMapper
{
    /// <summary>
    /// Each value is copied as-is, with no conversion or defaults.
    /// </summary>
    public static StockMovementDto ToDto(StockMovementEntity e) => new()
    {
        Id = e.Id,
        ConsumableId = e.ConsumableId,
        LotId = e.LotId,
        BranchId = e.BranchId,
        Type = e.Type,
        Qty = e.Qty,
        Reason = e.Reason,
        OrderServiceId = e.OrderServiceId,
        OrderId = e.OrderId,
        IsAutoDecrement = e.IsAutoDecrement,
        Status = e.Status,
        CreationTime = e.CreationTime
    };

    /// <summary>
    /// Reuses the single-entity overload for each item, keeping the source order, and builds the
    /// list at once so the source is read only once.
    /// </summary>
    public static List<StockMovementDto> ToDto(IEnumerable<StockMovementEntity> list)
        => list.Select(ToDto).ToList();
}
