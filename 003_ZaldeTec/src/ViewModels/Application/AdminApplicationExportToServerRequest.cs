using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Request to export applications into a file written on the server, in the folder OutputFilePath
/// (the server must be allowed to write there).
/// </summary>
public sealed class AdminApplicationExportToServerRequest
{
    [JsonPropertyName("application_ids")]
    public Guid[] AppIds { get; set; } = [];

    [JsonPropertyName("export_data")]
    public bool NeedDataSourceExport { get; set; }

    [JsonPropertyName("export_security_rules")]
    public bool ExportSecurityRules { get; set; }

    [JsonPropertyName("output_file_path")]
    public string OutputFilePath { get; set; }
}
