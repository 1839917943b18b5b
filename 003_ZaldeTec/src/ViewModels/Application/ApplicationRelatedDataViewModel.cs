/*
 * Describes an application's links to data sources and data sets. Serialized JSON uses snake_case
 * names, except UserId, which keeps its property name. The two arrays may be null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public sealed record ApplicationRelatedDataViewModel
{
    [property: JsonPropertyName("application_id")]
    public Guid ApplicationId { get; set; }

    [property: JsonPropertyName("datasource_id")]
    public int DatasourceId { get; set; }

    [property: JsonPropertyName("data_sources")]
    public int[]? DataSources { get; set; }

    [property: JsonPropertyName("data_sets")]
    public int[]? DataSets { get; set; }

    public string? UserId { get; set; }
}
