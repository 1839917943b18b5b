using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// One run of a data transfer into the warehouse for an ETL table, with its log lines. Columns as
/// listed by DataTransferLog_Refactoring and Add_UserName_Into_DataTransferJobInfo.
/// </summary>
public class DataTransferJobInfo
{
    [Key]
    public int Id { get; set; }

    public int EtlTableId { get; set; }
    public EtlTable EtlTable { get; set; }

    public string? UserId { get; set; }

    public string? UserName { get; set; }

    public DateTime DateStart { get; set; }

    public DateTime? DateEnd { get; set; }

    public DataTransferJobStatus Status { get; set; }

    /// <summary>
    /// NUL characters are stripped on save (DataTransferJobInfoConfiguration).
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>
    /// Ids of the data set's transformations at the run, in their SortOrder.
    /// </summary>
    public List<int>? Transformations { get; set; }

    public string? DatasetQuery { get; set; }

    public List<DataTransferLog> DataTransferLogs { get; set; } = [];
}
