/*
 * Builds a section access table load scheduler for an ETL table from its cron expression, enabled
 * flag and time zone.
 */
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Models.ETL.Factories.SectionAccess;

public class SectionAccessTableLoadSchedulerFactory : IEtlTableLoadSchedulerFactory
{
    public EtlTableLoadScheduler Create(int etlTableId, string cronExpression, bool isEnabled, string timeZone, IncrementalTransferMode? incrementalType = null, int? incrementalFieldId = null, int? incrementalFieldOffset = null)
    {
        // Sets only the table id, cron expression, enabled flag and time zone on the new
        // scheduler.
        return new SectionAccessTableLoadScheduler
        {
            EtlTableId = etlTableId,
            CronExpression = cronExpression,
            IsEnabled = isEnabled,
            TimeZone = timeZone
        };
    }
}
