/*
 * Implements the load-scheduler factory for data sets by building a DataSetLoadScheduler from the
 * table id, cron expression, enabled flag, time zone and optional incremental settings.
 */
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Factories.Abstract;

namespace ZaldeTec.Infrastructure.Factories.DataSet;

public sealed class DataSetLoadSchedulerFactory : IEtlTableLoadSchedulerFactory
{
    public EtlTableLoadScheduler Create(int etlTableId, string cronExpression, bool isEnabled,
        string timeZone, IncrementalTransferMode? incrementalType = null, int? incrementalFieldId = null, int? incrementalFieldOffset = null)
    {
        // The three incremental values pass through unchanged, so omitting them leaves the
        // scheduler's incremental fields null.
        return new DataSetLoadScheduler()
        {
            EtlTableId = etlTableId,
            CronExpression = cronExpression,
            IsEnabled = isEnabled,
            TimeZone = timeZone,
            IncrementalType = incrementalType,
            IncrementalFieldId = incrementalFieldId,
            IncrementalFieldOffset = incrementalFieldOffset
        };
    }
}
