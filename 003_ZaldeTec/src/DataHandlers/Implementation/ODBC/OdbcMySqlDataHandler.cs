/*
 * Configures MySQL over ODBC. It uses its own expression builder and a longer streaming timeout,
 * caps the number of columns and turns off CTEs. Pagination is written in MySQL's LIMIT offset,
 * count form. Double-quoted identifiers in the final query text are rewritten to backticks, and a
 * delimited column can be split into a new column with nested SUBSTRING_INDEX calls.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation.ODBC;

public sealed class OdbcMySqlDataHandler : OdbcDataHandler
{
    private const int STREAMING_COMMAND_TIMEOUT_SECONDS = 1200;

    private readonly OdbcMySqlExpressionBuilder _mySqlExpressionBuilder = new OdbcMySqlExpressionBuilder();

    protected override int? StreamingCommandTimeoutSeconds => STREAMING_COMMAND_TIMEOUT_SECONDS;

    public override OdbcMySqlExpressionBuilder ExpressionBuilder => _mySqlExpressionBuilder;

    public override DataSourceType Type => DataSourceType.OdbcMySql;

    public override string DbmsName => GetOdbcDbmsName("MySQL");

    public override int MaxNumberOfColumns => 1017;

    public override bool DoNotUseCtes => true;


    /// <summary>
    /// Missing values default to offset 0 and limit 5000, so limit null with offset 100 gives LIMIT
    /// 100, 5000.
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        int offsetValue = offset ?? 0;
        const int DEFAULT_LIMIT = 5000;
        int limitValue = limit ?? DEFAULT_LIMIT;
        return $"{SQLKeyword.LIMIT} {offsetValue}, {limitValue}";
    }

    /// <summary>
    /// The inner SUBSTRING_INDEX keeps the text up to the position-th delimiter, and the outer one
    /// keeps what follows the last remaining delimiter. For 'a,b,c' and position 2, this gives
    /// 'a,b' and then 'b'.
    /// </summary>
    public override string SplitNewColumn(
        string delimiter,
        string splitFieldAlias,
        string newFieldAlias,
        int position
    ) => $"SUBSTRING_INDEX(SUBSTRING_INDEX({QuoteIdentifier(splitFieldAlias)}, '{EscapeStringLiteral(delimiter)}', {position}), '{EscapeStringLiteral(delimiter)}', -1) {SQLKeyword.AS} {QuoteIdentifier(newFieldAlias)}";

    /// <summary>
    /// Every double quote in the query becomes a backtick, including any inside string literals.
    /// </summary>
    protected override string FormatQuery(string query) => query.Replace('"', '`');

    /// <summary>
    /// Backslashes are doubled before quotes are doubled.
    /// </summary>
    private static string? EscapeStringLiteral(string? value) => value?.Replace("\\", "\\\\").Replace("'", "''");
}
