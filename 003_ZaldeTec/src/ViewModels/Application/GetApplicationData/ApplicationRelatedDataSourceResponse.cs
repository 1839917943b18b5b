/*
 * Describes a data source related to an application, listing its data sets under the JSON name
 * data_sets while other properties carry no explicit name.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.Application.GetApplicationData;

public sealed record ApplicationRelatedDataSourceResponse
{
    public int Id { get; init; }
    public string Name { get; init; }
    public DataSourceType DataSourceType { get; init; }
    
    [JsonPropertyName("data_sets")]
    public List<ApplicationRelatedDataSetResponse> DataSets { get; init; }
}
