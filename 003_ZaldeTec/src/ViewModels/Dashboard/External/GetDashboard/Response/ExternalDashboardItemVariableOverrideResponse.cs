/*
 * Serializes a variable override as its expression id and value.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemVariableOverrideResponse
{
    [JsonPropertyName("id")]
    public required int ExpressionId { get; init; }

    [JsonPropertyName("value")]
    public required string Value { get; init; }

    /// <summary>
    /// JsonIgnore keeps Title out of the JSON even though it carries a "title" property name.
    /// </summary>
    [JsonIgnore]
    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
