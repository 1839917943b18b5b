using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Actions list.
    /// </summary>
    public sealed record ExternalDashboardChangeSettingActionsRequest
    {
        /// <summary>
        /// List of actions.
        /// </summary>
        [JsonPropertyName("action")]
        public List<ExternalDashboardChangeSettingActionRequest>? Action { get; init; }
    }
}
