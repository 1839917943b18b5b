/*
 * Request body for the textual datasets page, using camelCase JSON names for the paging fields and
 * snake_case for dataset_ids; every field may be omitted as null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostTextualDataSets;

public sealed record ExternalAdminTextualDataSetsRequest
{
    [JsonPropertyName("currentPage")]
    public int? PageNumber { get; init; }
    
    [JsonPropertyName("countOnPage")]
    public int? PageSize { get; init; }
    
    [JsonPropertyName("dataset_ids")] 
    public int[]? DataSetIds { get; init; }
}
