/*
 * Carries the list of directory ids, read from the JSON key "directoryIds", for a request that
 * deletes several directories at once.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Directory;

public sealed class BulkDeleteDirectoriesRequestModel
{
    [JsonPropertyName("directoryIds")]
    public IReadOnlyList<int> DirectoriesIds { get; set; }
}
