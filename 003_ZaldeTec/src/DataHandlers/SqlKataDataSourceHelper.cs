using ZaldeTec.Core.Enums;

namespace ZaldeTec.DataHandlers;

public static class SqlKataDataSourceHelper
{
    /// <summary>
    /// Source types whose section-access tables the generic loader reads (the SQL databases it
    /// builds queries for: PostgreSQL, SQL Server, Oracle); ClickHouse sources are read by the
    /// ClickHouse warehouse itself (see ClickhouseDataSourceHelper).
    /// </summary>
    public static readonly IReadOnlySet<DataSourceType> SupportedDataSourceTypes =
        new HashSet<DataSourceType> { DataSourceType.PostgreSQL, DataSourceType.MSSQL, DataSourceType.Oracle };
}
