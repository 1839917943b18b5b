/*
 * Pairs a log message with the UTC time at which the entry was constructed.
 */
namespace ZaldeTec.Database.Models.Reports.Mail;

public sealed class EmailReportLogDetail
{
    public EmailReportLogDetail(string log)
    {
        Log = log;
        TimeStamp = DateTime.UtcNow;
    }
    public string Log { get; set; }

    public DateTime TimeStamp { get; set; }
}
