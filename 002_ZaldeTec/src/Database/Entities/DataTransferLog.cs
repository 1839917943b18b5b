using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A log line of a data transfer run. Columns as listed by DataTransferLog_Refactoring.
/// </summary>
public class DataTransferLog
{
    [Key]
    public int Id { get; set; }

    public string? TransferId { get; set; }

    public int EtlTableId { get; set; }

    public DateTime TimeStamp { get; set; }

    public string? ActionType { get; set; }

    public string? User { get; set; }

    /// <summary>
    /// NUL characters are stripped on save (DataTransferLogConfiguration).
    /// </summary>
    public string? Log { get; set; }

    public int? DataTransferJobInfoId { get; set; }
    public DataTransferJobInfo? DataTransferJobInfo { get; set; }
}
