using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels
{
    /// <summary>
    /// Conditional formatting is read from "conditionalFormating" through the same custom converter
    /// as the mark settings, so the key must keep this spelling. Type, Color and Value arrive as
    /// null when omitted, and this record validates none of them.
    /// </summary>
    public sealed record ExternalAdminDashboardItemCreateReferenceLineSettings
    {
        /// <summary>
        /// Reference line type, indicating the type of calculation for the reference line could be either "constant" or "average" (case sensitive), any other value is ignored.
        /// </summary>
        public string Type { get; init; }

        /// <summary>
        /// Color setting could be hexadecimal color code value or empty string ("" or null value) to use default color (#E4F1FE).
        /// </summary>
        public string Color { get; init; }

        /// <summary>
        /// If a reference line is defined with Type = "constant", the reference value must be defined here, any number value should be presented as string value.
        /// Or, if a reference line is defined with Type = "average", the value of this field is ignored.
        /// </summary>
        public string Value { get; init; }

        /// <summary>
        /// Depend on "Line Color" setting to change line color based on conditions.
        /// </summary>
        [JsonPropertyName("conditionalFormating")]
        [JsonConverter(typeof(ExternalAdminDashboardItemCreateReferenceLineConditionalFormatConverter))]
        public List<ExternalAdminDashboardItemCreateConditionalFormatViewModel> ConditionalFormatting { get; set; }
    }
}
