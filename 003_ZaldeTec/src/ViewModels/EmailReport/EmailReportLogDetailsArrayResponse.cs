/*
 * Wraps a collection of email report log detail records so it is returned under a single Data
 * property, storing the given collection reference as is.
 */
using ZaldeTec.Database.Models.Reports;
using ZaldeTec.Database.Models.Reports.Mail;

using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.EmailReport;

public sealed class EmailReportLogDetailsArrayResponse
{
    public ICollection<EmailReportLogDetail> Data { get; set; }

    public EmailReportLogDetailsArrayResponse(ICollection<EmailReportLogDetail> data)
    {
        Data = data;
    }
}
