using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.SharedResource;

/// <summary>
/// A shared link to a dashboard or a chart, with where it points.
/// </summary>
public class SharedResourceViewModel
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    /// <summary>
    /// The link opens only for signed-in users.
    /// </summary>
    public bool IsAuthNeeded { get; set; }

    /// <summary>
    /// The link works only until <see cref="DateLimit"/>.
    /// </summary>
    public bool IsDateLimited { get; set; }

    /// <summary>
    /// End of the link's validity, in local time.
    /// </summary>
    public DateTime? DateLimit { get; set; }

    public bool IsEnabled { get; set; }

    public ResourceType ResourceType { get; set; }

    /// <summary>
    /// Ticket that opens the link.
    /// </summary>
    public string? Ticket { get; set; }

    public DateTime? DateCreated { get; set; }

    public int DirectoryId { get; set; }

    public string? DirectoryName { get; set; }

    /// <summary>
    /// External id of the application (CommonConverter fills it from the internal id).
    /// </summary>
    public Guid ApplicationId { get; set; }

    public string? ApplicationName { get; set; }

    public int? DashboardId { get; set; }

    public string? DashboardName { get; set; }

    /// <summary>
    /// The dashboard belongs to an application.
    /// </summary>
    public bool IsDashboardIntoAnApp { get; set; }

    public string? TabName { get; set; }

    public int? DashboardItemId { get; set; }

    public string? DashboardItemName { get; set; }

    public GraphType? GraphType { get; set; }

    public DashboardItem? DashboardItem { get; set; }
}
