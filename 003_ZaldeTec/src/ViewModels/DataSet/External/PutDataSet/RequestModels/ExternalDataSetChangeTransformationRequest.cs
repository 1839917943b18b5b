/*
 * Describes one transformation step of a data set change request: its type, position, error flag
 * and parameters, under snake_case JSON names.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

public sealed record ExternalDataSetChangeTransformationRequest
{
    [JsonPropertyName("transform_type")]
    public ExternalDataSetTransformationType? TransformationType { get; init; }

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; init; }

    [JsonPropertyName("has_error")]
    public bool HasError { get; init; }

    /// <summary>
    /// Checked by the parameters validator only when it is not null.
    /// </summary>
    [JsonPropertyName("transformation")]
    public ExternalDataSetChangeTransformParametersRequest? TransformationParams { get; init; }
}
