/*
 * Extends the visualization request fields with the stored Id, ownership flag, author, access
 * modifiers and modified date; OwnerId is excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Visualization;

public sealed class VisualizationResponse : VisualizationRequest
{
    public int Id { get; set; }
    public bool IsOwner { get; set; }
    public string? AuthorName { get; set; }
    public ResourceModifierViewModel AccessModifiers { get; set; }

    [JsonIgnore]
    public string? OwnerId { get; set; }
    public DateTime? DateModified { get; set; }
}
