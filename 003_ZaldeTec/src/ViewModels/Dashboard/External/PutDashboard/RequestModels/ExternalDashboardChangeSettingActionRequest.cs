using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Action object.
    /// </summary>
    public sealed record ExternalDashboardChangeSettingActionRequest
    {
        /// <summary>
        /// Action identifier.
        /// </summary>
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        /// <summary>
        /// Type identifier.
        /// </summary>
        [JsonPropertyName("type")]
        public string? Type { get; init; }
    }
}
