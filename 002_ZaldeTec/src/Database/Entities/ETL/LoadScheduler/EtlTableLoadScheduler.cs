/*
 * Abstract load schedule for an ETL table, with a cron expression, an optional time zone and an
 * enabled flag; subclasses bind EtlTableId to their table.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.ETL.LoadScheduler;

public abstract class EtlTableLoadScheduler
{
    [Key]
    public int Id { get; set; }
    
    public int EtlTableId { get; set; }
    
    public string CronExpression { get; set; }

    public string? TimeZone { get; set; }
    
    public bool IsEnabled { get; set; }
}
