/*
 * Base for duplication requests: the requesting user, and whether datasets are copied, read from
 * duplicateDatasets.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public abstract class DuplicatingApplicationViewModelAbstract {
    public string UserId { get; set; }
    
    [JsonPropertyName("duplicateDatasets")]
    public bool DuplicateDataSets { get; set; }
}
