/*
 * Builds a data set load scheduler from schedule and incremental transfer arguments, and returns
 * it as the general EtlTableLoadScheduler type.
 */
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Models.ETL.Factories.DataSet;

public sealed class DataSetLoadSchedulerFactory : IEtlTableLoadSchedulerFactory
{
    public EtlTableLoadScheduler Create(int etlTableId, string cronExpression, bool isEnabled, string timeZone, IncrementalTransferMode? incrementalType = null, int? incrementalFieldId = null, int? incrementalFieldOffset = null)
    {
        // Every argument is copied as given, including the incremental type, field and offset,
        // which stay null when they are not passed.
        return new DataSetLoadScheduler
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
