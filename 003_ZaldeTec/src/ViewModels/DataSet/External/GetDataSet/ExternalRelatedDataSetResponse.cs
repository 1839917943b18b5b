/*
 * Identifies a related dataset by its integer id and optional name, serialized under the lowercase
 * JSON keys id and name.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

public sealed record ExternalRelatedDataSetResponse
{
    [JsonPropertyName("id")]
    public int Id { get; init; }
    
    [JsonPropertyName("name")]
    public string? Name { get; init; }
    
    public ExternalRelatedDataSetResponse(int id, string? name) =>
        (Id, Name) = (id, name);
}
