/*
 * Applies limit and offset for Firebird over ODBC by wrapping the whole query instead of appending
 * a clause, which is why ConstructLimitOffsetPart returns nothing.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation.ODBC;

public sealed class OdbcFirebirdDataHandler : OdbcDataHandler
{
    public override DataSourceType Type => DataSourceType.OdbcFirebird;

    public override string DbmsName => GetOdbcDbmsName("Firebird");

    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) => string.Empty;

    /// <summary>
    /// For example, limit 10 and offset 20 wrap the query as SELECT FIRST 10 SKIP 20 * FROM (...).
    /// Null or non-positive values are omitted, and when both are omitted the query is returned as
    /// is. The method always reports success.
    /// </summary>
    protected override bool TryGetQueryWithLimit(QueryBuilder query, int? limit, int? offset, out QueryBuilder? queryWithLimit)
    {
        string limitOffsetPart = string.Empty;

        if (limit is > 0)
            limitOffsetPart += $" FIRST {limit}";
        if (offset is > 0)
            limitOffsetPart += $" SKIP {offset}";

        if (!string.IsNullOrEmpty(limitOffsetPart))
        {
            var originalQueryClone = query.Clone();
            // The comment is cleared on a clone, so the caller's query keeps its comment while the
            // nested text carries none.
            originalQueryClone.Comment = null;
            queryWithLimit = new QueryBuilder(this, $"SELECT {limitOffsetPart} * FROM ({originalQueryClone.ToString()})");
        }
        else
            queryWithLimit = query;
        return true;
    }
}
