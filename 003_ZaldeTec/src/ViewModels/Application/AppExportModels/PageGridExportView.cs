using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a dashboard page grid.
/// </summary>
public sealed class PageGridExportView
{
    [JsonPropertyName("color")]
    public string? Color { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("heightRow")]
    public int HeightRow { get; set; }

    [JsonPropertyName("countColumns")]
    public int CountColumns { get; set; }
}
