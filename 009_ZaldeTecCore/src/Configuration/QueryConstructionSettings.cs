using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of query construction.
/// </summary>
public sealed class QueryConstructionSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "QueryConstruction";

    /// <summary>
    /// Most columns a query result may have.
    /// </summary>
    public int MaxNumberOfColumnsInQueryResult { get; init; } = 1000;
}
