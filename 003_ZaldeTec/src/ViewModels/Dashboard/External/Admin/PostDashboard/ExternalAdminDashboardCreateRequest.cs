using System.Text.Json;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboard;

/// <summary>
/// The external form of CreateDashboardByAdminRequest: the application, its chart settings and
/// the new dashboard's name, description, base64 icon and public flag.
/// </summary>
public sealed record ExternalAdminDashboardCreateRequest
{
    public Guid ApplicationId { get; init; }

    public JsonDocument? ApplicationFlatGraphConfig { get; init; }

    public string? Name { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public bool IsPublic { get; init; }
}

internal static class ExternalAdminDashboardCreateRequestMapper
{
    /// <summary>
    /// Values are copied as they are; the icon is decoded later by the create action.
    /// </summary>
    internal static CreateDashboardByAdminRequest ToCreateDashboardByAdminRequest(this ExternalAdminDashboardCreateRequest request)
    {
        return new CreateDashboardByAdminRequest
        {
            ApplicationId = request.ApplicationId,
            ApplicationFlatGraphConfig = request.ApplicationFlatGraphConfig,
            Element = new AdminDashboardElementViewModel
            {
                Name = request.Name,
                Description = request.Description,
                Icon = request.Icon,
                IsPublic = request.IsPublic
            }
        };
    }
}
