using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// SQL pieces that differ per database engine. Type and DbmsName tell which engine a handler
/// serves.
/// </summary>
public interface IQueryPartsHandler
{
    DataSourceType Type { get; }
    SqlExpressionBuilder ExpressionBuilder { get; }
    string QuoteIdentifier(string identifier);
    string DefaultOrderByPart { get; }

    /// <summary>
    /// limit, offset and query are all nullable, so implementations must build a valid part when
    /// any of them is absent.
    /// </summary>
    string ConstructLimitOffsetPart(
        int? limit,
        int? offset,
        ReadOnlyQuery? query
    );

    /// <summary>
    /// Set to true if you want to wrap all queries in a sub-query when adding a limit/offset part.
    /// Default is false; only set this to true if there is an unusual error due to adding a limit/offset part.
    /// PostgreSQL and others create an issue by not being able to use order by parts in sub-queries
    /// </summary>
    bool AlwaysWrapQueriesWhenLimitPartIsAdded { get; }

    /// <summary>
    /// DuckDB does not "currently support" CTEs in UPDATE/INSERT/DELETE statements
    /// </summary>
    bool DoNotUseCtes { get; }

    string DbmsName { get; }
}
