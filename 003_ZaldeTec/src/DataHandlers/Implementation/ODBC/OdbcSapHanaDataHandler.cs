/*
 * Configures SAP HANA over ODBC with its own expression builder. Pagination uses LIMIT with an
 * optional OFFSET. Splitting a delimited column into a new column is done with REGEXP_SUBSTR,
 * which picks the n-th run of characters that are not part of the delimiter.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using System.Text.RegularExpressions;

namespace ZaldeTec.DataHandlers.Implementation.ODBC;

public sealed class OdbcSapHanaDataHandler : OdbcDataHandler
{
    public override OdbcExpressionBuilder ExpressionBuilder { get; } = new SapHanaOdbcExpressionBuilder();

    public override DataSourceType Type => DataSourceType.OdbcSapHana;

    public override string DbmsName => GetOdbcDbmsName("SAP HANA");

    /// <summary>
    /// Limit defaults to 5000, and OFFSET is emitted only when positive, so null and null give
    /// LIMIT 5000.
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        int limitValue = limit ?? 5000;
        int offsetValue = offset ?? 0;
        const string Limit = SQLKeyword.LIMIT;
        const string Offset = SQLKeyword.OFFSET;

        if (offsetValue <= 0)
            return Limit + ' ' + limitValue;

        return Limit + ' ' + limitValue + ' ' + Offset + ' ' + offsetValue;
    }

    public override string SplitNewColumn(
        string delimiter,
        string splitFieldAlias,
        string newFieldAlias,
        int position
    )
    {
        ArgumentNullException.ThrowIfNull(delimiter);
        ArgumentNullException.ThrowIfNull(splitFieldAlias);
        ArgumentNullException.ThrowIfNull(newFieldAlias);

        // The delimiter is regex-escaped and its quotes doubled, then placed in a negated
        // character class. A multi-character delimiter therefore acts as a set of single separator
        // characters.
        string escaped = Regex.Escape(delimiter).Replace("'", "''", StringComparison.Ordinal);
        string regexp = "'[^" + escaped + "]+'";

        // The occurrence argument is the position, so ',' with position 2 on 'a,b,c' yields 'b'.
        // Empty pieces between adjacent delimiters are not counted, because the class must match
        // at least one character.
        return $"REGEXP_SUBSTR({QuoteIdentifier(splitFieldAlias)}, {regexp}, 1, {position}) {SQLKeyword.AS} {QuoteIdentifier(newFieldAlias)}";
    }
}
