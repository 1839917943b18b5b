/*
 * Pivot-table options for a dashboard item request; System.Text.Json writes them under snake_case
 * names and drops either property when it is null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels
{
    public sealed record ExternalAdminDashboardItemCreatePivotTableConfigs
    {
        [JsonPropertyName("data_drill")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalAdminDashboardItemCreateDrillState? DrillState { get; init; }

        [JsonPropertyName("pivot_measures_position")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalAdminDashboardItemCreateMeasuresPosition? MeasuresPosition { get; init; }

        public ExternalAdminDashboardItemCreatePivotTableConfigs()
        {
            // Defaults to an instance, so the position is written unless an initializer or
            // incoming JSON sets it to null.
            MeasuresPosition = new ExternalAdminDashboardItemCreateMeasuresPosition();
        }
    }
}
