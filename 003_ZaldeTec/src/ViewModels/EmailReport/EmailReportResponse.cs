/*
 * Extends the email report request with the stored id, directory, owner, display names and
 * timestamps for output, and computes whether the report is still active.
 */
namespace ZaldeTec.ViewModels.EmailReport;

public sealed class EmailReportResponse : EmailReportRequest
{
    public int Id { get; set; }
    public int DirectoryId { get; set; }
    public string? DirectoryName { get; set; }

    public string? ApplicationName { get; set; }
    public string? DashboardName { get; set; }

    /// <summary>
    /// The report is active unless cron is enabled and the end date has passed; for example, an end
    /// date of yesterday with cron enabled gives false.
    /// </summary>
    public bool IsActive
    {
        get
        {
            if (CronSettings.IsEnabled && this.EndDate is not null)
            {
                var today = DateOnly.FromDateTime(DateTime.Today);
                return EndDate >= today;
            }

            return true;
        }
    }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>
    /// Format and Orientation here are plain strings that hide the enum-typed properties inherited
    /// from EmailReportRequest.
    /// </summary>
    public string Format { get; set; }
    public string Orientation { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
}
