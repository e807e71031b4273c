// Stand-in for ABP's sign-in and permission checks (Volo.Abp.Authorization, the identity server's token): the
// request header X-User names a user of configuration Identity:Users; each [Authorize("X")] is permission X,
// granted when one of the user's roles lists X under Identity:Roles.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Authorization
{
    public class IdentityUserConfiguration
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public List<string> Roles { get; set; } = [];
        public Guid? BranchId { get; set; }

        public static List<IdentityUserConfiguration> ReadAll(IConfiguration configuration)
            => configuration.GetSection("Identity:Users").Get<List<IdentityUserConfiguration>>() ?? [];

        public static List<string> GrantedPermissions(IConfiguration configuration, string role)
            => configuration.GetSection($"Identity:Roles:{role}").Get<List<string>>() ?? [];
    }

    public class XUserAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "X-User";
        public const string BranchIdClaimType = "branch_id";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var userName = Request.Headers[SchemeName].ToString();
            if (string.IsNullOrEmpty(userName))
                return Task.FromResult(AuthenticateResult.NoResult());
            var user = IdentityUserConfiguration.ReadAll(configuration)
                .FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return Task.FromResult(AuthenticateResult.Fail($"Unknown user {userName}"));

            var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id.ToString()), new(ClaimTypes.Name, user.UserName) };
            claims.AddRange(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
            if (user.BranchId.HasValue)
                claims.Add(new Claim(BranchIdClaimType, user.BranchId.Value.ToString()));
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
            => WriteErrorAsync(StatusCodes.Status401Unauthorized, "Authentication", "The X-User header must name a known user.");

        protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
            => WriteErrorAsync(StatusCodes.Status403Forbidden, "Authorization", "The current user is not granted this permission.");

        private Task WriteErrorAsync(int statusCode, string code, string message)
        {
            Response.StatusCode = statusCode;
            return Response.WriteAsJsonAsync(new { error = new { code, message } });
        }
    }

    public class PermissionRequirement(string name) : IAuthorizationRequirement
    {
        public string Name { get; } = name;
    }

    public class PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
    {
        /// <summary>
        /// Any unregistered policy name becomes a permission in this stub, whereas ABP's provider
        /// does so only for defined permissions and otherwise returns null.
        /// </summary>
        public override async Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
            => await base.GetPolicyAsync(policyName)
               ?? new AuthorizationPolicyBuilder().RequireAuthenticatedUser().AddRequirements(new PermissionRequirement(policyName)).Build();
    }

    public class PermissionHandler(IConfiguration configuration) : AuthorizationHandler<PermissionRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            if (context.User.FindAll(ClaimTypes.Role).Any(r => IdentityUserConfiguration.GrantedPermissions(configuration, r.Value).Contains(requirement.Name)))
                context.Succeed(requirement);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        public static async Task<bool> IsGrantedAsync(this IAuthorizationService authorizationService, string name)
        {
            var principal = new HttpContextAccessor().HttpContext?.User ?? new ClaimsPrincipal();
            return (await authorizationService.AuthorizeAsync(principal, name)).Succeeded;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAuthorizationServiceCollectionExtensions
    {
        public static IServiceCollection AddAbpAuthorization(this IServiceCollection services)
        {
            services.AddAuthentication(Volo.Abp.Authorization.XUserAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, Volo.Abp.Authorization.XUserAuthenticationHandler>(Volo.Abp.Authorization.XUserAuthenticationHandler.SchemeName, null);
            services.AddAuthorization();
            services.AddSingleton<IAuthorizationPolicyProvider, Volo.Abp.Authorization.PermissionPolicyProvider>();
            services.AddSingleton<IAuthorizationHandler, Volo.Abp.Authorization.PermissionHandler>();
            return services;
        }
    }
}
