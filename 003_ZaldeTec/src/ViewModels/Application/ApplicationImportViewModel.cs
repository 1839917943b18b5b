/*
 * Request body for importing applications from a named file. It holds flags for data sources and
 * security rules, and an id and target directory for each application.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationImportViewModel
{
    /// <summary>
    /// This property has no JsonPropertyName, so System.Text.Json binds it by the property name
    /// itself.
    /// </summary>
    public List<AppImportInfo> Applications { get; set; }

    [JsonPropertyName("export_data")]
    public bool NeedDataSourceExport { get; set; }

    [JsonPropertyName("file_name")]
    public string FileName { get; set; }

    [JsonPropertyName("export_security_rules")]
    public bool ExportSecurityRules { get; set; }
}

public sealed class AppImportInfo
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("directoryId")]
    public int DirectoryId { get; set; }
} 
