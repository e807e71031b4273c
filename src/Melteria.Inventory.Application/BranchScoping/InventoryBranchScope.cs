using System;
using System.Threading.Tasks;
using AbpExt.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.DependencyInjection;

namespace Melteria.Inventory.BranchScoping;

/// <summary>
/// Stock visibility is branch-based (stock lives on <see cref="Melteria.Inventory.BranchStock.BranchStockEntity"/>).
/// Users granted the central branch permission can see all branches; everyone else is pinned to
/// their current authority branch.
/// </summary>
public class InventoryBranchScope : ITransientDependency
{
    public const string CentralBranchPermission = "Ris.EnforceBranchSwitch";

    private readonly ICurrentAuthorityBranch _currentBranch;
    private readonly IAuthorizationService _authorizationService;

    public InventoryBranchScope(ICurrentAuthorityBranch currentBranch, IAuthorizationService authorizationService)
    {
        _currentBranch = currentBranch;
        _authorizationService = authorizationService;
    }

    /// <summary>Null when the user can see all branches; otherwise their current branch id (Guid.Empty if unresolved).</summary>
    public async Task<Guid?> GetEffectiveBranchFilterAsync()
    {
        var canSeeAllBranches = await _authorizationService.IsGrantedAsync(CentralBranchPermission);
        return canSeeAllBranches ? null : (_currentBranch?.Id ?? Guid.Empty);
    }
}
