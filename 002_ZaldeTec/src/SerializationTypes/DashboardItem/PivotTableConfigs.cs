/*
 * Pivot table state kept with a dashboard item: which columns and rows are drilled open, the
 * deepest drill level on each axis, and where the measures sit. Null parts are left out of the
 * JSON.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.DashboardItem
{
    /// <summary>
    /// This is a record, but its properties are classes, so record equality compares them by
    /// reference.
    /// </summary>
    public sealed record PivotTableConfigs
    {
        [JsonPropertyName("data_drill")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DrillState DrillState { get; set; }

        /// <summary>
        /// This starts as a default instance, so it is written out unless it is set to null.
        /// </summary>
        [JsonPropertyName("pivot_measures_position")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MeasuresPosition MeasuresPosition { get; set; } = new();
    }

    public sealed class DrillState
    {
        [JsonPropertyName("open_columns")]
        [JsonConverter(typeof(StringOrStringArrayToListOfListConverter))]
        public List<List<string>> VisibleColumns { get; set; }

        [JsonPropertyName("open_rows")]
        public List<string> VisibleRowKeys { get; set; }

        [JsonPropertyName("max_current_level")]
        public DrillLevel CurrentMaxDrillLevel { get; set; }
    }

    public sealed class DrillLevel
    {
        [JsonPropertyName("columns")]
        public int Columns { get; set; }

        [JsonPropertyName("rows")]
        public int Rows { get; set; }
    }

    public sealed class MeasuresPosition
    {
        [JsonPropertyName("measures_in_rows")]
        public bool MeasuresInRows { get; set; }

        /// <summary>
        /// This stays -1 when the JSON gives no index.
        /// </summary>
        [JsonPropertyName("index")]
        public int Index { get; set; } = -1;
    }
}
