/*
 * Reply body for the external data set change. Null properties are left out of the serialized
 * JSON, so a reply may carry only some of Success, Id and Errors.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet;

public sealed record ExternalDataSetChangeResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Success { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string>? Errors { get; init; }
}
