/*
 * Builds an EtlTableLoadScheduler from a table id, cron expression, enabled flag and time zone.
 * The incremental mode, field id and offset are optional and default to null.
 */
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Factories.Abstract;

public interface IEtlTableLoadSchedulerFactory
{
    EtlTableLoadScheduler Create(
        int etlTableId,
        string cronExpression,
        bool isEnabled,
        string timeZone,
        IncrementalTransferMode? incrementalType = null,
        int? incrementalFieldId = null,
        int? incrementalFieldOffset = null);
}
