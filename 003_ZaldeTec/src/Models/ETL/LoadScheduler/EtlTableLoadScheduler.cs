/*
 * Abstract base for table load schedules, holding an optional cron expression, a time zone and an
 * enabled flag, keyed to a table by EtlTableId.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Models.ETL.LoadScheduler;

public abstract class EtlTableLoadScheduler
{
    [Key]
    public int Id { get; set; }

    public int EtlTableId { get; set; }

    public string? CronExpression { get; set; }

    public string TimeZone { get; set; }

    public bool IsEnabled { get; set; }
}
