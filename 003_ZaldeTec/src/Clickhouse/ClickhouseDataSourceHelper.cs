using ZaldeTec.Core.Enums;

namespace ZaldeTec.Clickhouse;

public static class ClickhouseDataSourceHelper
{
    /// <summary>
    /// Source types that a ClickHouse warehouse reads directly, with its own connection, instead of
    /// through the generic loader.
    /// </summary>
    public static readonly IReadOnlySet<DataSourceType> SupportedDataSourceTypes =
        new HashSet<DataSourceType> { DataSourceType.Clickhouse };
}
