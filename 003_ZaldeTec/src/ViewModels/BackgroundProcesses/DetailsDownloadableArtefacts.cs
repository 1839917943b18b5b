/*
 * Shapes the JSON for a list of downloadable artefacts. The list is written under a "data" key,
 * and each entry is an object with optional "path" and "displayName" strings.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

/// <summary>
/// The constructor only seeds the list; the public setter lets it be replaced later.
/// </summary>
public class DetailsDownloadableArtefactsResponse(IEnumerable<DetailsDownloadableArtefact> detailsDownloadableArtefacts)
{
    [JsonPropertyName("data")] public IEnumerable<DetailsDownloadableArtefact> DetailsDownloadableArtefacts { get; set; } = detailsDownloadableArtefacts;
}

public class DetailsDownloadableArtefact
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }
    
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }
}
