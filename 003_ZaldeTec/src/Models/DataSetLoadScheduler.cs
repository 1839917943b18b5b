/*
 * Entity row that stores a load schedule for one dataset: a cron expression with time zone, an
 * enabled flag, and optional incremental-transfer mode, field and offset.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.DataHandlers.Enums;

namespace ZaldeTec.Models;

public class DataSetLoadScheduler
{
    /// <summary>
    /// Primary key of the schedule row, separate from the dataset it points to.
    /// </summary>
    [Key]
    public int Id { get; set; }
    public int DataSetId { get; set; }
    public DataSet? DataSet { get; set; }
    public string? CronExpression { get; set; }
    public string? TimeZone { get; set; }
    public bool IsEnabled { get; set; }
    public IncrementalTransferMode? IncrementalType { get; set; }
    public int? IncrementalFieldId { get; set; }
    public int? IncrementalFieldOffset { get; set; }
}
