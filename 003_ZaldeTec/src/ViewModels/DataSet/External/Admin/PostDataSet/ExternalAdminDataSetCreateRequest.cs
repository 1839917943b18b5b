/*
 * Carries the body of a data set creation request for System.Text.Json, with JSON names mapped
 * explicitly. Nested field and transformation entries use their own request record types.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet;

public sealed record ExternalAdminDataSetCreateRequest
{
    [JsonPropertyName("id")]
    public int Id { get; init; }
    [JsonPropertyName("name")]
    public string Name { get; init; }
    [JsonPropertyName("description")]
    public string Description { get; init; }
    [JsonPropertyName("datasourceId")]
    public int DataSourceId { get; init; }
    [JsonPropertyName("params")]
    public Dictionary<string, string> Params { get; init; }
    [JsonPropertyName("fields")]
    public ExternalAdminDataSetCreateFieldRequest[] Fields { get; init; }
    [JsonPropertyName("transformations")]
    public ExternalAdminDataSetCreateTransformationRequest[] Transformations { get; init; }
    /// <summary>
    /// ApplicationId, EtlTransferStart and ForceTransferStart have no JsonPropertyName, so they
    /// bind by their C# names under the serializer's naming options.
    /// </summary>
    public Guid? ApplicationId { get; init; }
    public bool EtlTransferStart { get; init; }
    public bool ForceTransferStart { get; init; }
    /// <summary>
    /// Stays false when "isDirect" is absent from the JSON.
    /// </summary>
    [JsonPropertyName("isDirect")]
    public bool IsDirect { get; init; } = false;
}
