using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of data sources by kind.
/// </summary>
public sealed class DataSourceSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "DataSource";

    public ClickHouseDataSourceSettings ClickHouse { get; init; } = new();
}

/// <summary>
/// Settings of ClickHouse data sources.
/// </summary>
public sealed class ClickHouseDataSourceSettings
{
    /// <summary>
    /// Which schemas the schema browser pages through.
    /// </summary>
    public SchemasSeries SchemaSeries { get; init; }
}
