namespace ZaldeTec.ViewModels.EmailReport;

/// <summary>
/// One sending of an e-mail report, as its log lists it.
/// </summary>
public sealed class EmailReportLogResponse
{
    public int Id { get; set; }

    public int EmailReportId { get; set; }

    /// <summary>
    /// Time of the sending (UTC).
    /// </summary>
    public DateTime Date { get; set; }

    public string Sender { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// The sending has detail records.
    /// </summary>
    public bool HasDetails { get; set; }
}
