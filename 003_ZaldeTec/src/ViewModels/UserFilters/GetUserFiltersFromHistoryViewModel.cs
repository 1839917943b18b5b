using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.UserFilters
{
    /// <summary>
    /// Represents the view model for the get filtres from user's history.
    /// </summary>
    public sealed record GetUserFiltersFromHistoryViewModel
    {
        /// <summary>
        /// Gets the action that was stored with the filters in user's history.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonPropertyName("mode")]
        public UserAction UserAction { get; init; }
    }
}
