using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.UserFilters
{
    /// <summary>
    /// Represents the view-model for user filters.
    /// </summary>
    public sealed record UserFiltersViewModel
    {
        /// <summary>
        /// Gets the list of filters as groups of <see cref="DataConfigItem"/>.
        /// </summary>
        public required List<List<DataConfigItem>> Filters { get; init; }

        /// <summary>
        /// Gets if user filters has undo to use.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HasFilterUndo { get; init; }

        /// <summary>
        /// Gets if user filters has redo to use.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HasFilterRedo { get; init; }
    }
}
