using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the Hangfire background jobs.
/// </summary>
public sealed class HangfireSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Hangfire";

    /// <summary>
    /// How long the server waits for running jobs at shutdown; at least 15 seconds are used.
    /// </summary>
    public int ShutdownTimeoutSeconds { get; init; } = 15;

    /// <summary>
    /// The log-archiving job; null or disabled means no job.
    /// </summary>
    public ArchivingLogsSettings? ArchivingLogs { get; init; }

    /// <summary>
    /// The job refreshing the admin access relationships.
    /// </summary>
    public RefreshAccessRelationshipsSettings? RefreshAccessRelationships { get; init; }
}

/// <summary>
/// The log-archiving job.
/// </summary>
public sealed class ArchivingLogsSettings
{
    public bool IsEnabled { get; init; }

    /// <summary>
    /// Folder of the log files; replaced at start by the NLog variable "path" when it is defined.
    /// </summary>
    public string? LogsDirectoryPath { get; set; }

    /// <summary>
    /// Folder of the archives, relative to the logs folder.
    /// </summary>
    public string? ArchiveFolderRelativePath { get; init; }

    /// <summary>
    /// Log files older than this are archived.
    /// </summary>
    public int MaxAgeLogFileInDays { get; init; }

    /// <summary>
    /// Cron expression of the job.
    /// </summary>
    public string? CronExpressionStartArchiving { get; init; }
}

/// <summary>
/// The job refreshing the admin access relationships.
/// </summary>
public sealed class RefreshAccessRelationshipsSettings
{
    public bool IsEnabled { get; init; }
}
