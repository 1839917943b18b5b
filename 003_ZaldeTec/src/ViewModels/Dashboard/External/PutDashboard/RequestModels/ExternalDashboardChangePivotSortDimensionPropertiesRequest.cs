/*
 * Narrows a sort-dimension request to a pivot table by naming whether it applies to rows or
 * columns, a pivot key and the column stack.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangePivotSortDimensionPropertiesRequest
    : ExternalDashboardChangeSortDimensionPropertiesRequest
{
    /// <summary>
    /// ApplyFor is read and written as the enum member's name rather than its number.
    /// </summary>
    [JsonPropertyName("apply_for")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalRowOrColumnType ApplyFor { get; init; }

    [JsonPropertyName("pivot_key")]
    public string Key { get; init; } = null!;

    /// <summary>
    /// Stays null when the JSON has no pivot_column_stack, despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("pivot_column_stack")]
    public List<string> SortingColumnStack { get; init; } = null!;
}
