using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels
{
    /// <summary>
    /// Key is excluded from JSON, so it is never read from the request and must be assigned in
    /// code.
    /// </summary>
    public sealed record ExternalAdminDashboardItemCreateReferenceLine
    {
        /// <summary>
        /// Key value is used to identify a Reference Line model in the chart canvas model.
        /// </summary>
        [JsonIgnore]
        public string Key { get; init; }

        /// <summary>
        /// Reference line axis assignment. Support value are "left", "right".
        /// Other input value will be ignored.
        /// </summary>
        public string Axis { get; init; }

        /// <summary>
        /// An omitted sort order reads as 0.
        /// </summary>
        public int SortOrder { get; init; }

        /// <summary>
        /// Nullable so that an omitted flag (null) stays distinct from an explicit false.
        /// </summary>
        public bool? IsConditionalDisplayEnabled { get; init; }

        /// <summary>
        /// Line, reference line display settings.
        /// </summary>
        public ExternalAdminDashboardItemCreateReferenceLineSettings Line { get; init; }

        /// <summary>
        /// Mark, reference line Mark display settings.
        /// </summary>
        public ExternalAdminDashboardItemCreateReferenceLineMarkSettings Mark { get; init; }

        /// <summary>
        /// Conditional display of reference Lines to be displayed or hidden.
        /// </summary>
        [JsonPropertyName("conditionalDisplay")]
        public ExternalAdminDashboardItemCreateConditionalDisplay ConditionalDisplayViewModel { get; init; }
    }
}
