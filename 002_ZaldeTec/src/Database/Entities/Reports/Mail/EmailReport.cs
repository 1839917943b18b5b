/*
 * Definition of an email report: the application, directory and optional dashboard it covers, the
 * PDF paper format and orientation, the sender and message text, and an optional cron expression
 * with time zone and end date, used when IsCron is set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

#nullable disable
namespace ZaldeTec.Database.Entities.Reports.Mail;

public sealed class EmailReport : IEntity<int>
{
    public int Id { get; set; }

    [Required]
    public required string Name { get; set; }

    public string Description { get; set; }

    public string FromEmail { get; set; }

    public string FromName { get; set; }

    public ResourceType ResourceType { get; set; }

    public int DirectoryId { get; set; }

    public int ApplicationId { get; set; }

    public int? DashboardId { get; set; }

    /// <summary>
    /// Stored as one jsonb column; each SecurityFilter writes its enums as strings.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public IEnumerable<SecurityFilter> UserFilter { get; set; }

    public bool IsCron { get; set; }

    public string CronExpression { get; set; }

    public string TimeZone { get; set; }

    public DateOnly? EndDate { get; set; }

    public string MessageBody { get; set; }

    public string MessageSubject { get; set; }

    public PdfPaperFormat Format { get; set; }

    /// <summary>
    /// A report built without an explicit orientation gets landscape.
    /// </summary>
    public PdfOrientation Orientation { get; set; } = PdfOrientation.Landscape;

    public string OwnerId { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string ModifiedBy { get; set; }

    /// <summary>
    /// Not persisted, so it is set per loaded instance and lost on reload.
    /// </summary>
    [NotMapped]
    public bool NeedSend { get; set; }
}
