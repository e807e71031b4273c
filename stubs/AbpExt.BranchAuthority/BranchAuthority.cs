// Stand-in for AbpExt.BranchAuthority: the current authority branch is the signed-in user's configured BranchId.
using Microsoft.AspNetCore.Http;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;

namespace AbpExt.BranchAuthority.Abstractions;

public interface ICurrentAuthorityBranch
{
    Guid? Id { get; }
}

public class CurrentAuthorityBranch(IHttpContextAccessor httpContextAccessor) : ICurrentAuthorityBranch, ITransientDependency
{
    public Guid? Id => Guid.TryParse(httpContextAccessor.HttpContext?.User.FindFirst(XUserAuthenticationHandler.BranchIdClaimType)?.Value, out var id) ? id : null;
}
