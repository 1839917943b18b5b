using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.UserFilters
{
    /// <summary>
    /// Represents the rsponse to delete applied filters from exploration.
    /// </summary>
    public sealed class DeleteAppliedUserFiltersResponse
    {
        /// <summary>
        /// Gets or sets the filter as list of groups of configs
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("appliedFilters")]
        public List<List<DataConfigItem>> AppliedFilters { get; set; } = default!;
    }
}
