/*
 * Implements the load-scheduler factory for section-access tables, copying only the table id, cron
 * expression, enabled flag and time zone.
 */
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Factories.Abstract;

namespace ZaldeTec.Infrastructure.Factories.SectionAccess;

public class SectionAccessTableLoadSchedulerFactory : IEtlTableLoadSchedulerFactory
{
    public EtlTableLoadScheduler Create(int etlTableId, string cronExpression, bool isEnabled,
        string timeZone, IncrementalTransferMode? incrementalType = null, int? incrementalFieldId = null, int? incrementalFieldOffset = null)
    {
        // The incremental type, field id and offset are never set here, so passing them has no
        // effect on the result.
        return new SectionAccessTableLoadScheduler()
        {
            EtlTableId = etlTableId,
            CronExpression = cronExpression,
            IsEnabled = isEnabled,
            TimeZone = timeZone
        };
    }
}
