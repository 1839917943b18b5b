using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// Request to import one application from an uploaded export file (FileName, as the preview
/// named it). The owner defaults to the current user when OwnerId is empty; Name replaces the
/// exported name; the exported description and icon are kept only when asked for. Datasets carry
/// the preview's data sets with the existing data set chosen to stand for each (ExistentDatasetId).
/// </summary>
public sealed class ApplicationImportRequestModel
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; }

    [JsonPropertyName("ownerId")]
    public string? OwnerId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("importDescription")]
    public bool ImportDescription { get; set; }

    [JsonPropertyName("importIcon")]
    public bool ImportIcon { get; set; }

    [JsonPropertyName("datasets")]
    public List<ApplicationImportPreviewDatasetModel> Datasets { get; set; } = [];
}
