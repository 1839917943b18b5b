using ZaldeTec.Database.Models.ExplorationConfigs;

namespace ZaldeTec.ViewModels.UserExplorations
{
    /// <summary>
    /// Represents the view-model for user's exploration.
    /// </summary>
    public sealed class UserExplorationViewModel
    {
        /// <summary>
        /// Gets or sets the identifier of dashboard's item.
        /// </summary>
        public int DashboardItemId { get; set; }

        /// <summary>
        /// Gets or sets the configuration of user's exploration.
        /// </summary>
        public Exploration Exploration { get; set; } = default!;
    }
}
