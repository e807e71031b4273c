/*
 * Declares a lookup of purchase-order approvers, returning either approver records or a set of
 * their user ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melteria.Shared.Contracts.PurchaseOrders;

namespace Melteria.Inventory.PurchaseOrders;

public interface IPoApproverResolver
{
    Task<List<PoApproverDto>> GetApproversAsync();

    Task<HashSet<Guid>> GetApproverUserIdsAsync();
}
