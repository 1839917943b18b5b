using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// Bulk Delete Applications View Model
/// </summary>
public sealed class BulkDeleteApplicationsViewModel
{
    /// <summary>
    /// Selected Applications Ids
    /// </summary>
    [JsonPropertyName("applicationIds")]
    public List<Guid> ApplicationIds { get; set; } = null!;
}
