using System;

namespace ZaldeTec.ViewModels.UserConnectors
{
    /// <summary>
    /// Represents the input user connector cron settings view model.
    /// </summary>
    public sealed class CronSettingsRequest
    {
        /// <summary>
        /// Gets or sets whether cron synchronization job is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Gets or sets cron synchronization expression.
        /// </summary>
        public string? Expression { get; set; }
        /// <summary>
        /// Gets or sets cron synchronization time zone.
        /// </summary>
        public string? TimeZone { get; set; }
    }
}
