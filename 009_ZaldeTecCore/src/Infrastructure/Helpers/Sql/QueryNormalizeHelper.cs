/*
 * Normalizes a query only by trimming surrounding whitespace; a null query throws
 * ArgumentNullException.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers.Sql;

public static class QueryNormalizeHelper
{
    public static string NormalizeQuery(string query)
    {
        ArgumentNullException.ThrowIfNull(query, nameof(query));

        return query.Trim();
    }
}
