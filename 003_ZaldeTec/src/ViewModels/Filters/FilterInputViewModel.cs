/*
 * Request body for applying dashboard filters, bound by System.Text.Json; two properties carry
 * explicit snake_case JSON names, and AppliedFilters holds filter items grouped in nested lists.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Filters
{
    public sealed class FilterInputViewModel
    {
        [JsonPropertyName("dashboard_id")]
        public int DashboardId { get; set; }
        [JsonPropertyName("applied_filters")]
        public List<List<DataConfigItem>> AppliedFilters { get; set; }
        public bool IgnoreHistory { get; set; }
        public bool IgnoreSave { get; set; }
    }
}
