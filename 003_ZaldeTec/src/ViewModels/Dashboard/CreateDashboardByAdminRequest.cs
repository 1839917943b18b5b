using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// An administrator's request to create a dashboard for a user (the user is the route id): the
/// application it belongs to, the application's chart settings and the dashboard itself. Keys as
/// in CreateOrChangeDashboardViewModel.
/// </summary>
public sealed class CreateDashboardByAdminRequest
{
    /// <summary>
    /// External id of the application.
    /// </summary>
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Chart settings of the application.
    /// </summary>
    [JsonPropertyName("application_flat_graph_configs")]
    public JsonDocument? ApplicationFlatGraphConfig { get; set; }

    [JsonPropertyName("dashboard")]
    public AdminDashboardElementViewModel? Element { get; set; }
}

/// <summary>
/// The dashboard of CreateDashboardByAdminRequest; its icon comes as a base64 string.
/// </summary>
public sealed class AdminDashboardElementViewModel
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Icon as a base64 string.
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// The decoded icon, filled from Icon on the server and kept out of JSON bodies.
    /// </summary>
    [JsonIgnore]
    public byte[]? IconFileArray { get; set; }

    public bool IsPublic { get; set; }
}
