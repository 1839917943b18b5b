using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Request of the admin page to export applications into a file: the applications (by external
/// id) and whether their data sources and security rules go into the export too.
/// </summary>
public sealed class AdminApplicationExportViewModel
{
    [JsonPropertyName("application_ids")]
    public Guid[] AppIds { get; set; } = [];

    [JsonPropertyName("export_data")]
    public bool NeedDataSourceExport { get; set; }

    [JsonPropertyName("export_security_rules")]
    public bool ExportSecurityRules { get; set; }
}
