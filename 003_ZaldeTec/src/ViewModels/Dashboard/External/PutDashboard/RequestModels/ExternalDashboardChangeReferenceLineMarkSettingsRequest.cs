using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Reference line mark settings.
    /// </summary>
    public sealed record ExternalDashboardChangeReferenceLineMarkSettingsRequest
    {
        /// <summary>
        /// Indicates if the mark is enabled.
        /// </summary>
        public bool Enabled { get; init; }

        /// <summary>
        /// Gets or sets the field title.
        /// </summary>
        public string? Title { get; init; }

        /// <summary>
        /// Indicates if the title is enabled.
        /// </summary>
        public bool TitleEnabled { get; init; }

        /// <summary>
        /// Conditional field title.
        /// </summary>
        public string? ConditionalTitle { get; init; }

        /// <summary>
        /// The position expressed as string.
        /// </summary>
        public string? Position { get; init; }

        /// <summary>
        /// The font name.
        /// </summary>
        public string? Font { get; init; }

        /// <summary>
        /// The font size.
        /// </summary>
        public int FontSize { get; init; }

        /// <summary>
        /// The font color expressed as RGB color
        /// </summary>
        public string? FontColor { get; init; }

        /// <summary>
        /// The background color expressed as RGB color
        /// </summary>
        public string? BackgroundColor { get; init; }

        /// <summary>
        /// Indicates if the background is enabled.
        /// </summary>
        public bool BackgroundEnabled { get; init; }

        /// <summary>
        /// Gets or sets the format.
        /// </summary>
        public string? Format { get; init; }

        /// <summary>
        /// The numeric value suffix.
        /// </summary>
        public string? Suffix { get; init; }

        /// <summary>
        /// The number of decimal places for the value.
        /// </summary>
        public int DecimalPlaces { get; init; }

        /// <summary>
        /// The list of conditional formats.
        /// </summary>
        [JsonConverter(typeof(ExternalDashboardChangeReferenceLineConditionalFormatRequestConverter))]
        [JsonPropertyName("conditionalFormating")]
        public List<ExternalDashboardChangeConditionalFormatViewModelRequest>? ConditionalFormatting { get; init; }
    }
}
