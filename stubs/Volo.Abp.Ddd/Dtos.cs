// Stand-in for ABP's application DTO bases (Volo.Abp.Ddd.Application.Contracts): only the members this project calls.
using System.ComponentModel.DataAnnotations;

namespace Volo.Abp.Application.Dtos;

public class ListResultDto<T>
{
    public ListResultDto()
    {
    }

    public ListResultDto(IReadOnlyList<T> items) => Items = items;

    public IReadOnlyList<T> Items { get; set; } = [];
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public PagedResultDto()
    {
    }

    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) => TotalCount = totalCount;

    public long TotalCount { get; set; }
}

public class LimitedResultRequestDto : IValidatableObject
{
    public static int DefaultMaxResultCount { get; set; } = 10;

    public static int MaxMaxResultCount { get; set; } = 1000;

    [Range(1, int.MaxValue)]
    public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (MaxResultCount > MaxMaxResultCount)
            yield return new ValidationResult(
                $"{nameof(MaxResultCount)} can not be more than {MaxMaxResultCount}!", [nameof(MaxResultCount)]);
    }
}

public class PagedResultRequestDto : LimitedResultRequestDto
{
    [Range(0, int.MaxValue)]
    public virtual int SkipCount { get; set; }
}
