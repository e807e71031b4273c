// Stand-in for ABP's identity and permission-management services (Volo.Abp.Identity.Application.Contracts,
// Volo.Abp.PermissionManagement): users, roles and role permissions answered from configuration
// Identity:Users and Identity:Roles.
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    public class AbpIdentityApplicationContractsModule : AbpModule
    {
    }

    public class IdentityUserDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
    }

    public class IdentityRoleDto
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// ABP's GetIdentityUsersInput is also sorted and carries a Filter text; this one only pages.
    /// </summary>
    public class GetIdentityUsersInput : PagedResultRequestDto
    {
    }

    public interface IIdentityUserAppService : IApplicationService
    {
        Task<PagedResultDto<IdentityUserDto>> GetListAsync(GetIdentityUsersInput input);

        Task<ListResultDto<IdentityRoleDto>> GetRolesAsync(Guid id);

        Task<IdentityUserDto> GetAsync(Guid id);
    }

    public interface IIdentityRoleAppService : IApplicationService
    {
        Task<ListResultDto<IdentityRoleDto>> GetAllListAsync();
    }

    public class ConfiguredIdentityUserAppService(IConfiguration configuration) : IIdentityUserAppService, ITransientDependency
    {
        private List<IdentityUserConfiguration> Users => IdentityUserConfiguration.ReadAll(configuration);

        public Task<PagedResultDto<IdentityUserDto>> GetListAsync(GetIdentityUsersInput input)
        {
            var users = Users;
            var page = users.Skip(input.SkipCount).Take(input.MaxResultCount).Select(ToDto).ToList();
            return Task.FromResult(new PagedResultDto<IdentityUserDto>(users.Count, page));
        }

        public Task<ListResultDto<IdentityRoleDto>> GetRolesAsync(Guid id)
            => Task.FromResult(new ListResultDto<IdentityRoleDto>(Find(id).Roles.Select(r => new IdentityRoleDto { Name = r }).ToList()));

        public Task<IdentityUserDto> GetAsync(Guid id) => Task.FromResult(ToDto(Find(id)));

        private IdentityUserConfiguration Find(Guid id)
            => Users.FirstOrDefault(u => u.Id == id) ?? throw new EntityNotFoundException(typeof(IdentityUserDto), id);

        private static IdentityUserDto ToDto(IdentityUserConfiguration u)
            => new() { Id = u.Id, UserName = u.UserName, Name = u.Name, Surname = u.Surname };
    }

    public class ConfiguredIdentityRoleAppService(IConfiguration configuration) : IIdentityRoleAppService, ITransientDependency
    {
        public Task<ListResultDto<IdentityRoleDto>> GetAllListAsync()
            => Task.FromResult(new ListResultDto<IdentityRoleDto>(
                configuration.GetSection("Identity:Roles").GetChildren().Select(r => new IdentityRoleDto { Name = r.Key }).ToList()));
    }
}

namespace Volo.Abp.PermissionManagement
{
    public class PermissionGrantInfoDto
    {
        public string Name { get; set; }
        public bool IsGranted { get; set; }
    }

    public class PermissionGroupDto
    {
        public string Name { get; set; }
        public List<PermissionGrantInfoDto> Permissions { get; set; } = [];
    }

    public class GetPermissionListResultDto
    {
        public List<PermissionGroupDto> Groups { get; set; } = [];
    }

    public interface IPermissionAppService : IApplicationService
    {
        Task<GetPermissionListResultDto> GetAsync(string providerName, string providerKey);
    }

    public class ConfiguredPermissionAppService(IConfiguration configuration) : IPermissionAppService, ITransientDependency
    {
        /// <summary>
        /// Only the role provider "R" is answered, with one group named after the role that lists
        /// just the granted permissions; ABP's service returns every defined permission in its own
        /// groups, each with IsGranted set, and also serves other providers such as "U".
        /// </summary>
        public Task<GetPermissionListResultDto> GetAsync(string providerName, string providerKey)
        {
            var result = new GetPermissionListResultDto();
            if (providerName == "R")
                result.Groups.Add(new PermissionGroupDto
                {
                    Name = providerKey,
                    Permissions = IdentityUserConfiguration.GrantedPermissions(configuration, providerKey)
                        .Select(p => new PermissionGrantInfoDto { Name = p, IsGranted = true }).ToList()
                });
            return Task.FromResult(result);
        }
    }
}
