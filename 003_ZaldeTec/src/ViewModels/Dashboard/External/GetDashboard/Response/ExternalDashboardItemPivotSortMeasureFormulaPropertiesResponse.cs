/*
 * Extends the base sort-measure formula properties with pivot-specific fields, serialized under
 * snake_case JSON names: the axis the sort applies to, a pivot key and a column stack.
 */
using ZaldeTec.Core.Enums.External;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemPivotSortMeasureFormulaPropertiesResponse : ExternalDashboardItemSortMeasureFormulaPropertiesResponse
{
    [JsonPropertyName("apply_for")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalRowOrColumnType ApplyFor { get; init; }

    [JsonPropertyName("pivot_key")]
    public string Key { get; init; }

    [JsonPropertyName("pivot_column_stack")]
    public List<string> SortingColumnStack { get; init; }
}
