/*
 * Extends the field-properties request with a measure's formula, its title and a flag that marks
 * the formula as SQL mode.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public record ExternalDashboardChangeMeasureFormulaPropertiesRequest : ExternalDashboardChangeFieldPropertiesRequest
{
    /// <summary>
    /// When Id is null, it is left out of serialized output instead of being written as null.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }

    [JsonPropertyName("formula")]
    public string Formula { get; init; } = null!;

    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = null!;
}
