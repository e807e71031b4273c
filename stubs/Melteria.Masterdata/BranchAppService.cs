// Stand-in for the Masterdata service's branch API (Melteria.Masterdata, another service of the product):
// branch names answered from configuration Masterdata:Branches (id -> name).
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Melteria.Masterdata.Branch;

public class MasterdataHttpApiClientModule : AbpModule
{
}

public class BranchDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}

public interface IBranchAppService
{
    Task<ResultDto<BranchDto>> GetAsync(Guid id);
}

public class ConfiguredBranchAppService(IConfiguration configuration) : IBranchAppService, ITransientDependency
{
    public Task<ResultDto<BranchDto>> GetAsync(Guid id)
    {
        var name = configuration[$"Masterdata:Branches:{id}"];
        var result = name == null
            ? Result.Fail<BranchDto>($"Branch {id} not found")
            : Result.Ok(new BranchDto { Id = id, Name = name });
        return Task.FromResult(result.ToResultDto());
    }
}
