/*
 * Pivot-table form of the sort-dimension properties, naming the row-or-column target, a nullable
 * pivot key and the stack of column values used for sorting.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemPivotSortDimensionPropertiesResponse :
    ExternalDashboardItemSortDimensionPropertiesResponse
{
    /// <summary>
    /// Read and written as the enum member's name through JsonStringEnumConverter, not as its
    /// number.
    /// </summary>
    [JsonPropertyName("apply_for")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalRowOrColumnType ApplyFor { get; init; }

    [JsonPropertyName("pivot_key")]
    public required string? Key { get; init; }

    /// <summary>
    /// Required and non-nullable, so callers must always supply a list, even an empty one.
    /// </summary>
    [JsonPropertyName("pivot_column_stack")]
    public required List<string> SortingColumnStack { get; init; }
}
