/*
 * Copies branch consumable entity fields into new DTOs, singly or for a whole sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melteria.Inventory.BranchConsumables;

public static class BranchConsumableMapper
{
    public static BranchConsumableDto ToDto(BranchConsumableEntity e) => new()
    {
        Id = e.Id,
        BranchId = e.BranchId,
        ConsumableId = e.ConsumableId,
        MinThreshold = e.MinThreshold,
        IsCarried = e.IsCarried
    };

    /// <summary>
    /// Applies the single-item overload to each element, so an empty sequence yields an empty list.
    /// </summary>
    public static List<BranchConsumableDto> ToDto(IEnumerable<BranchConsumableEntity> list) => list.Select(ToDto).ToList();
}
