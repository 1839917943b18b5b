namespace ZaldeTec.ViewModels.EmailReport;

/// <summary>
/// The sending history of an email report, one entry per sending.
/// </summary>
public sealed class EmailReportLogsArrayResponse
{
    public IEnumerable<EmailReportLogResponse> Data { get; set; }

    /// <summary>
    /// Data holds the passed sequence itself; a lazy sequence is enumerated when serialised.
    /// </summary>
    public EmailReportLogsArrayResponse(IEnumerable<EmailReportLogResponse> data)
    {
        Data = data;
    }
}
