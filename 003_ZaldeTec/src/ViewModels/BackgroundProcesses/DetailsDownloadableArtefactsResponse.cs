/*
 * Shapes a JSON reply listing downloadable artefacts: the list is written under the key "data" and
 * each item under "path" and "displayName", per System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

public class DetailsDownloadableArtefactsResponse
{
    public DetailsDownloadableArtefactsResponse(IEnumerable<DetailsDownloadableArtefact> detailsDownloadableArtefacts)
    {
        // Stores the given sequence by reference, without copying or enumerating it.
        DetailsDownloadableArtefacts = detailsDownloadableArtefacts;
    }

    [JsonPropertyName("data")]
    public IEnumerable<DetailsDownloadableArtefact> DetailsDownloadableArtefacts { get; set; }
}

public class DetailsDownloadableArtefact
{
    [JsonPropertyName("path")]
    public string Path { get; set; }
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}
