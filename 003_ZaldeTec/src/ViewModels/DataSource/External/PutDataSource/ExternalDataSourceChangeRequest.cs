/*
 * Holds the JSON body for changing a data source; JsonPropertyName maps properties to snake_case
 * keys such as type_id, with Params as free-form string pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSource.External.PutDataSource;

public sealed record ExternalDataSourceChangeRequest
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("type_id")]
    public int TypeId { get; init; }

    [JsonPropertyName("params")]
    public Dictionary<string, string> Params { get; init; }
}
