/*
 * Wraps the approver list in one serializable object for the distributed cache; the list starts
 * empty, not null.
 */
using System;
using System.Collections.Generic;
using Melteria.Shared.Contracts.PurchaseOrders;

namespace Melteria.Inventory.PurchaseOrders;

[Serializable]
public class PoApproverCacheItem
{
    public List<PoApproverDto> Approvers { get; set; } = new List<PoApproverDto>();
}
