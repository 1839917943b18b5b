// Stands in for Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty: public in the 6.x
// package the callers were written against (they import Microsoft.IdentityModel.Tokens for it),
// internal from 7.x on, and the JwtBearer 9 package brings 8.x.
namespace Microsoft.IdentityModel.Tokens;

public static class IdentityModelCollectionUtilities
{
    /// <summary>
    /// True for null or for a sequence without elements; a string counts as a sequence of chars.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
    {
        return enumerable == null || !enumerable.Any();
    }
}
