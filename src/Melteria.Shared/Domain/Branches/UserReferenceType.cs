/*
 * Maps a UserReferenceType to a property name; UserId is the only member, and any other value
 * throws ArgumentOutOfRangeException.
 */
namespace Melteria.Shared.Domain.Branches;

public enum UserReferenceType
{
    UserId
}

public static class UserReferenceTypeMapping
{
    public static string GetPropertyName(UserReferenceType type) => type switch
    {
        UserReferenceType.UserId => "UserId",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };
}
