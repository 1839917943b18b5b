/*
 * KPI settings for a field, holding only the sort used for its cards.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemKpiDataSettingsExportView
{
    [JsonPropertyName("cardSort")]
    public DashboardItemSortExportView CardSort { get; set; }
}
