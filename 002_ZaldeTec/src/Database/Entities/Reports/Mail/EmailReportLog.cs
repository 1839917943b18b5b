/*
 * Log entry for one EmailReport run, with a sender, a status text and a jsonb collection of
 * details.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Reports.Mail;

namespace ZaldeTec.Database.Entities.Reports.Mail;

public sealed class EmailReportLog : IEntity<int>
{
    public int Id { get; set; }

    public int EmailReportId { get; set; }

    /// <summary>
    /// Defaults to UTC now at construction, so a log saved without a date records when the object
    /// was built.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;

    public string Sender { get; set; }

    public string Status { get; set; }

    [Column(TypeName = "jsonb")]
    public ICollection<EmailReportLogDetail> Details { get; set; } = [];
}
