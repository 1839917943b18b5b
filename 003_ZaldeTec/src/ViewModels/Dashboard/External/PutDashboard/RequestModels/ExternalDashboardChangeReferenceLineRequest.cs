using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Reference line object.
    /// </summary>
    public sealed record ExternalDashboardChangeReferenceLineRequest
    {
        /// <summary>
        /// The configuration item key.
        /// </summary>
        [JsonIgnore]
        public string? Key { get; init; }

        /// <summary>
        /// The axis name.
        /// </summary>
        public string? Axis { get; init; }

        /// <summary>
        /// The order in which the lines will be drawn.
        /// </summary>
        public int SortOrder { get; init; }

        /// <summary>
        /// Indicates if the conditional display is enabled.
        /// </summary>
        public bool? IsConditionalDisplayEnabled { get; init; }

        /// <summary>
        /// The reference line settings.
        /// </summary>
        public ExternalDashboardChangeReferenceLineSettingsRequest? Line { get; init; }

        /// <summary>
        /// The reference line mark settings.
        /// </summary>
        public ExternalDashboardChangeReferenceLineMarkSettingsRequest? Mark { get; init; }

        /// <summary>
        /// The conditional display settings.
        /// </summary>
        [JsonPropertyName("conditionalDisplay")]
        public ExternalDashboardChangeConditionalDisplayRequest? ConditionalDisplayViewModel { get; init; }
    }
}
