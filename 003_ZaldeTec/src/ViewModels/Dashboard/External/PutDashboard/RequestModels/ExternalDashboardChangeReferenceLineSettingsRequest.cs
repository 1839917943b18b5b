using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Reference line settings.
    /// </summary>
    public sealed record ExternalDashboardChangeReferenceLineSettingsRequest
    {
        /// <summary>
        /// Reference line type.
        /// </summary>
        public string? Type { get; init; }

        /// <summary>
        /// The line color.
        /// </summary>
        public string? Color { get; init; }

        /// <summary>
        /// The line value.
        /// </summary>
        public string? Value { get; init; }

        /// <summary>
        /// Conditional format list.
        /// </summary>
        [JsonConverter(typeof(ExternalDashboardChangeReferenceLineConditionalFormatRequestConverter))]
        [JsonPropertyName("conditionalFormating")]
        public List<ExternalDashboardChangeConditionalFormatViewModelRequest>? ConditionalFormatting { get; init; }
    }
}
