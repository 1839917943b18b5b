using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of an application's view settings: the owning application (by external id) and the
/// selected theme.
/// </summary>
public sealed class ApplicationViewSettingsExportView
{
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }

    [JsonPropertyName("selectedThemeId")]
    public int SelectedThemeId { get; set; }
}
