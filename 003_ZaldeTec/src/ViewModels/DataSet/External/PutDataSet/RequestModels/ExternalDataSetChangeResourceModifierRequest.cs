/*
 * JSON names follow the serializer's naming policy; Children and Parent are left out of written
 * JSON when null, while Self is always written.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

public sealed record ExternalDataSetChangeResourceModifierRequest
{
    public string? Self { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string?>? Children { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Parent { get; init; }
}
