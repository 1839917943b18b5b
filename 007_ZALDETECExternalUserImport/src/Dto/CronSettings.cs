namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
///  DTO for storing cron settings of the user connector.
/// </summary>
/// <param name="IsEnabled">Is the cron enabled.</param>
/// <param name="Expression">The cron expression.</param>
/// <param name="TimeZone">The timezone of the cron expression.</param>
public sealed record CronSettings(bool IsEnabled, string Expression, string TimeZone);
