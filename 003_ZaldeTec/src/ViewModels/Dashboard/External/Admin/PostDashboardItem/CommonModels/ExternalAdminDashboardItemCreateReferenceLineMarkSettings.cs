using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels
{
    /// <summary>
    /// The conditional formatting list is read from the JSON key "conditionalFormating", spelled as
    /// written, through a custom converter. Renaming that key would stop requests that use it from
    /// matching.
    /// </summary>
    public sealed record ExternalAdminDashboardItemCreateReferenceLineMarkSettings
    {
        /// <summary>
        /// Mark Show/Hide setting.
        /// </summary>
        public bool Enabled { get; init; }

        /// <summary>
        /// Mark Title setting.
        /// </summary>
        public string Title { get; init; }

        /// <summary>
        /// Title hide/display
        /// </summary>
        public bool TitleEnabled { get; init; }

        /// <summary>
        /// Null when omitted. Nothing in this record falls back to Title.
        /// </summary>
        public string ConditionalTitle { get; init; }

        /// <summary>
        /// Mark position.
        /// Value can be one of "left" / "right" / "top" / "bottom".
        /// Other value will be converted and set to "left".
        /// </summary>
        public string Position { get; init; }

        /// <summary>
        /// Font setting.
        /// Value can be one of "Open Sans" / "Helvetica" / "MS PGothic" / "Meiryo" / "Yu Gothic".
        /// Other value will be converted and set to "Open Sans".
        /// </summary>
        public string Font { get; init; }

        /// <summary>
        /// Font Size setting.
        /// This value will be clipped between 10 and 30 for its boundaries.
        /// Default value is 16.
        /// </summary>
        public int FontSize { get; init; }

        /// <summary>
        /// Font color, input as hex color code format.
        /// Default value is #F3F6F9.
        /// </summary>
        public string FontColor { get; init; }

        /// <summary>
        /// Background color, input as hex color code format.
        /// Default value is #2A324E.
        /// </summary>
        public string BackgroundColor { get; init; }

        /// <summary>
        /// Background color setting, transparent / colored.
        /// </summary>
        public bool BackgroundEnabled { get; init; }

        public string Format { get; init; }

        public string Suffix { get; init; }

        /// <summary>
        /// Omitted decimal places read as 0. FontSize also reads as 0 when omitted, and this record
        /// does no clipping or defaulting of its own.
        /// </summary>
        public int DecimalPlaces { get; init; }

        /// <summary>
        /// Depend on "Font Color" setting to change its Font color based on conditions.
        /// </summary>
        [JsonPropertyName("conditionalFormating")]
        [JsonConverter(typeof(ExternalAdminDashboardItemCreateReferenceLineConditionalFormatConverter))]
        public List<ExternalAdminDashboardItemCreateConditionalFormatViewModel> ConditionalFormatting { get; set; }
    }
}
