/*
 * Flattens FluentResults results into serializable DTOs that carry only a success flag and the
 * error messages. For Result<T> the value is copied only on success, because FluentResults throws
 * when Value is read on a failed result.
 */
using FluentResults;

namespace Melteria.Shared.Common;

public class ResultDto
{
    public bool IsSuccess { get; set; }

    public List<string> Errors { get; set; } = [];
}

public class ResultDto<T> : ResultDto
{
    public T Value { get; set; }
}

public static class ResultDtoExtensions
{
    public static ResultDto ToResultDto(this Result result) => new()
    {
        IsSuccess = result.IsSuccess,
        Errors = result.Errors.Select(e => e.Message).ToList()
    };

    public static ResultDto<T> ToResultDto<T>(this Result<T> result) => new()
    {
        IsSuccess = result.IsSuccess,
        Errors = result.Errors.Select(e => e.Message).ToList(),
        Value = result.IsSuccess ? result.Value : default
    };
}
