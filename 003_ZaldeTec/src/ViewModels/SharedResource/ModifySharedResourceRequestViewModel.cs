namespace ZaldeTec.ViewModels.SharedResource;

/// <summary>
/// Request to create or change a shared link to a dashboard or a chart.
/// </summary>
public class ModifySharedResourceRequestViewModel
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Public (external) id of the application the shared dashboard or chart belongs to.
    /// </summary>
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Set for a shared dashboard; null for a shared chart.
    /// </summary>
    public int? DashboardId { get; set; }

    public int? DashboardItemId { get; set; }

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
}
