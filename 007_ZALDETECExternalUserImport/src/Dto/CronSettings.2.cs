/*
 * Immutable record that carries an enabled flag plus schedule expression and time zone strings,
 * with value equality.
 */
namespace ZALDETEC.ExternalUserImport.Dto;

public sealed record CronSettings(bool IsEnabled, string Expression, string TimeZone);
