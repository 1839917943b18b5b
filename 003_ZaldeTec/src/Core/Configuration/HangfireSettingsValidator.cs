/*
 * Checks the Hangfire settings when options are validated and collects every problem into one
 * failure instead of stopping at the first. The shutdown timeout is always checked. The archiving
 * checks run only when that section exists and is enabled. Each failed check adds a message that
 * names its full configuration path, built from the section, ArchivingLogs and the key.
 */
using Cronos;
using Microsoft.Extensions.Options;

namespace ZaldeTec.Core.Configuration
{
    /// <summary>
    /// Validation of the Hangfire settings: the log-archiving job, when enabled, needs its folders,
    /// a positive age and a cron expression Hangfire can read.
    /// </summary>
    public sealed class HangfireSettingsValidator : IValidateOptions<HangfireSettings>
    {
        /// <summary>
        /// A disabled or missing ArchivingLogs section passes, whatever its values.
        /// </summary>
        public ValidateOptionsResult Validate(string? name, HangfireSettings settings)
        {
            // A null settings object fails at once with a single message, and no other check runs.
            if (settings is null)
            {
                return ValidateOptionsResult.Fail($"{nameof(HangfireSettings)} is not configured.");
            }

            var errors = new List<string>();
            // Zero passes; only a negative timeout fails.
            if (settings.ShutdownTimeoutSeconds < 0)
            {
                errors.Add($"{settings.Section}:{nameof(HangfireSettings.ShutdownTimeoutSeconds)} must not be negative.");
            }

            var archiving = settings.ArchivingLogs;
            // The property pattern is false for a missing section as well as a disabled one, so
            // neither is checked further.
            if (archiving is { IsEnabled: true })
            {
                var prefix = $"{settings.Section}:{nameof(HangfireSettings.ArchivingLogs)}";
                if (string.IsNullOrWhiteSpace(archiving.LogsDirectoryPath))
                {
                    errors.Add($"{prefix}:{nameof(ArchivingLogsSettings.LogsDirectoryPath)} is not set.");
                }

                if (string.IsNullOrWhiteSpace(archiving.ArchiveFolderRelativePath))
                {
                    errors.Add($"{prefix}:{nameof(ArchivingLogsSettings.ArchiveFolderRelativePath)} is not set.");
                }

                // Zero days fails as well as negative values.
                if (archiving.MaxAgeLogFileInDays <= 0)
                {
                    errors.Add($"{prefix}:{nameof(ArchivingLogsSettings.MaxAgeLogFileInDays)} must be greater than 0.");
                }

                if (!IsValidCron(archiving.CronExpressionStartArchiving))
                {
                    errors.Add($"{prefix}:{nameof(ArchivingLogsSettings.CronExpressionStartArchiving)} " +
                               $"'{archiving.CronExpressionStartArchiving}' is not a valid cron expression.");
                }
            }

            // Example: an enabled section with an empty directory path and an age of 0 fails with
            // two messages.
            return errors.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(errors);
        }

        /// <summary>
        /// Hangfire reads five fields, or six when the first one holds the seconds.
        /// </summary>
        private static bool IsValidCron(string? expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return false;
            }

            // Example: "0 30 2 * * *" has six fields and is parsed with seconds; "30 2 * * *" has
            // five and is parsed as standard. Any other field count is also tried as standard.
            var format = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 6
                ? CronFormat.IncludeSeconds
                : CronFormat.Standard;
            // TryParse reports an unreadable expression as false instead of throwing.
            return CronExpression.TryParse(expression, format, out _);
        }
    }
}
