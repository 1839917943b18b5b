/*
 * Builds Trino pagination over ODBC.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation.ODBC;

public sealed class OdbcTrinoDataHandler : OdbcDataHandler
{
    public override DataSourceType Type => DataSourceType.OdbcTrino;

    public override string DbmsName => GetOdbcDbmsName("Trino");

    /// <summary>
    /// OFFSET comes before LIMIT, and each part is omitted when null or not positive. The result
    /// starts with a space, for example " OFFSET 20 LIMIT 10".
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        string limitOffsetPart = string.Empty;
        if (offset is > 0)
            limitOffsetPart += $" {SQLKeyword.OFFSET} {offset}";
        if (limit is > 0)
            limitOffsetPart += $" {SQLKeyword.LIMIT} {limit}";
        return limitOffsetPart;
    }
}
