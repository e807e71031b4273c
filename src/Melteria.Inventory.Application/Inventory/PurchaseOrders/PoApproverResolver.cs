/*
 * Builds and caches, per tenant, the list of users allowed to approve purchase orders. It first
 * collects the roles whose permission grants include the approve permission. It then pages through
 * the user list and keeps those holding any such role, sorted by display name. The result is
 * cached for ten minutes, so role or permission changes reach callers only once the entry expires.
 * The id-set method reuses the same cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Shared.Contracts.PurchaseOrders;
using Melteria.Shared.Domain.Branches;
using AbpExt.BranchAuthority.Abstractions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;

namespace Melteria.Inventory.PurchaseOrders;

/// <summary>
/// Cacheable reference data: the tenant users who can act on a PO approval — those whose
/// roles grant <c>Inventory.PurchaseOrders.Approve</c>.
/// </summary>
public class PoApproverResolver : IPoApproverResolver, ITransientDependency
{
    /// <summary>
    /// Permission provider name passed with a role name, so the permission service reports grants
    /// held by that role.
    /// </summary>
    private const string RoleProviderName = "R";
    /// <summary>
    /// Users are read 100 at a time; a page shorter than this marks the last one.
    /// </summary>
    private const int PageSize = 100;

    private readonly IIdentityRoleAppService _roleAppService;
    private readonly IIdentityUserAppService _userAppService;
    private readonly IPermissionAppService _permissionAppService;
    private readonly IDistributedCache<PoApproverCacheItem> _cache;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<PoApproverResolver> _logger;
    public PoApproverResolver(
        IIdentityRoleAppService roleAppService,
        IIdentityUserAppService userAppService,
        IPermissionAppService permissionAppService,
        IDistributedCache<PoApproverCacheItem> cache,
        ICurrentTenant currentTenant,
        ILogger<PoApproverResolver> logger)
    {
        _roleAppService = roleAppService;
        _userAppService = userAppService;
        _permissionAppService = permissionAppService;
        _cache = cache;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task<List<PoApproverDto>> GetApproversAsync()
    {
        // Keying by tenant id keeps each tenant's approver list separate in the shared cache.
        var cacheKey = $"InventoryPoApprovers:{_currentTenant.Id}";
        // On a miss the factory runs the full role and user scan, so the first call after expiry
        // pays that cost.
        var item = await _cache.GetOrAddAsync(
            cacheKey,
            async () => new PoApproverCacheItem { Approvers = await ResolveAsync() },
            () => new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10) });

        // A null cache result is returned as an empty list, so callers never receive null.
        return item?.Approvers ?? [];
    }

    public async Task<HashSet<Guid>> GetApproverUserIdsAsync()
    {
        // Projects the cached approvers to a set of user ids for fast membership checks.
        return (await GetApproversAsync()).Select(a => a.Id).ToHashSet();
    }

    private async Task<List<PoApproverDto>> ResolveAsync()
    {
        // Role names are collected once, so each user then needs only a set lookup.
        var grantingRoleNames = await GetRolesGrantingApproveAsync();

        // When no role grants the permission, no user can qualify, so the user scan is skipped.
        if (grantingRoleNames.Count == 0)
        {
            _logger.LogDebug("No role grants {Permission}; no eligible PO approvers.", InventoryPermissions.PurchaseOrders.Approve);
            return [];
        }

        var approvers = new List<PoApproverDto>();
        // Ids of users already added; a user returned again on a later page is not listed twice.
        var seen = new HashSet<Guid>();
        var skip = 0;

        // Paging ends on an empty page or a short one. With 250 users the pages hold 100, 100 and
        // 50, and the short third page stops the loop. With exactly 200 users, a third, empty
        // request at skip 200 ends it.
        while (true)
        {
            var page = await _userAppService.GetListAsync(new GetIdentityUsersInput
            {
                MaxResultCount = PageSize,
                SkipCount = skip
            });

            if (page.Items.Count == 0)
            {
                break;
            }

            foreach (var user in page.Items)
            {
                if (seen.Contains(user.Id))
                {
                    continue;
                }

                // Roles are fetched per user, so one resolve makes one role call per listed user.
                var userRoles = await _userAppService.GetRolesAsync(user.Id);
                // Matching is case-insensitive because the granting set uses an ordinal
                // ignore-case comparer.
                if (userRoles.Items.Any(r => grantingRoleNames.Contains(r.Name)))
                {
                    seen.Add(user.Id);
                    approvers.Add(new PoApproverDto
                    {
                        Id = user.Id,
                        Name = BuildDisplayName(user)
                    });
                }
            }

            skip += PageSize;
            if (page.Items.Count < PageSize)
            {
                break;
            }
        }

        // Sorting by display name gives callers a predictable, readable order.
        return [.. approvers.OrderBy(a => a.Name)];
    }

    private static string BuildDisplayName(IdentityUserDto user)
    {
        // Missing parts become empty in the interpolation and Trim drops the leftover space. Name
        // "A" with no surname gives "A (userName)", and no name at all falls back to the user name
        // alone.
        var fullName = $"{user.Name} {user.Surname}".Trim();
        return string.IsNullOrWhiteSpace(fullName) ? user.UserName : $"{fullName} ({user.UserName})";
    }

    private async Task<HashSet<string>> GetRolesGrantingApproveAsync()
    {
        // Case-insensitive, so role names match the names returned for user roles regardless of
        // casing.
        var grantingRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var roles = await _roleAppService.GetAllListAsync();
        foreach (var role in roles.Items)
        {
            // Grants are looked up one role at a time; the approve permission counts only if it
            // appears in some group and is marked granted.
            var permissions = await _permissionAppService.GetAsync(RoleProviderName, role.Name);
            var granted = permissions.Groups
                .SelectMany(g => g.Permissions)
                .Any(p => p.Name == InventoryPermissions.PurchaseOrders.Approve && p.IsGranted);

            if (granted)
            {
                grantingRoleNames.Add(role.Name);
            }
        }

        return grantingRoleNames;
    }
}
