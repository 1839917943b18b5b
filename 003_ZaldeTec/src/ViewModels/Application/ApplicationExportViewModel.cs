/*
 * Request body for an application export: the application ids, and whether their data sources are
 * exported as well.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationExportViewModel
{
    [JsonPropertyName("application_ids")]
    public int[] AppIds { get; set; }

    [JsonPropertyName("export_data")]
    public bool NeedDataSourceExport { get; set; }
}
