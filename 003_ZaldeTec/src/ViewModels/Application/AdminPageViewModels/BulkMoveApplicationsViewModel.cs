using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// Bulk Move Applications To Destination Directory View Model
/// </summary>
public sealed class BulkMoveApplicationsViewModel
{
    /// <summary>
    /// Destination Directory id
    /// </summary>
    [JsonPropertyName("directoryId")]
    public int DestDirectoryId { get; set; }

    /// <summary>
    /// Applications id
    /// </summary>
    [JsonPropertyName("applicationIds")]
    public List<Guid> ApplicationIds { get; set; } = null!;
}
