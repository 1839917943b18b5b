/*
 * Describes one dataset in the textual datasets page: its id, name, raw select query and
 * transformation list, serialized under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostTextualDataSets;

public sealed record ExternalAdminTextualDataSetResponse
{
    [JsonPropertyName("dataset_id")]
    public int DataSetId { get; init; }
    
    [JsonPropertyName("dataset_name")]
    public string? DataSetName { get; init; }

    [JsonPropertyName("select_dataset_query")]
    public string? SelectDataSetRawQuery { get; init; }
    
    [JsonPropertyName("transformations")]
    public List<string>? TextualTransformations { get; init; }
}
