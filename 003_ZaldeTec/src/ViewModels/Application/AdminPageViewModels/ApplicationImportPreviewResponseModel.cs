using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// What an uploaded application export file would import: the application's name, description
/// and icon, and its data sets with the existing data set of the same name, if any.
/// </summary>
public sealed class ApplicationImportPreviewResponseModel
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; }

    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; set; }

    [JsonPropertyName("icon")]
    public byte[]? Icon { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("datasets")]
    public ApplicationImportPreviewDatasetModel[] Datasets { get; set; } = [];
}
