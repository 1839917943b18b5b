/*
 * Maps an internal scheduler view model to the external response. It copies the top-level fields
 * directly and builds nested increment settings only when the source has them.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Etl.IncrementSettings;

namespace ZaldeTec.ViewModels.Etl.External.GetScheduler;

internal static class ExternalEtlSchedulerResponseMapper
{
    internal static ExternalEtlSchedulerResponse ToExternalEtlSchedulerResponse(this DataSetSchedulerViewModel scheduler)
        => new()
        {
            Enabled = scheduler.Enabled,
            CronExpression = scheduler.CronExpression,
            TimeZone = scheduler.TimeZone,
            EtlTableId = scheduler.EtlTableId,
            IncrementSettings = scheduler.IncrementSettings is not null
                ? new ExternalEtlSchedulerIncrementSettingsResponse
                {
                    Type = scheduler.IncrementSettings.Type.ToEnum<Core.Enums.External.ExternalIncrementalTransferMode>(),
                    FieldId = (scheduler.IncrementSettings as IncrementSettingsWithFieldViewModel)?.FieldId,
                    FieldOffset = (scheduler.IncrementSettings as IncrementSettingsWithFieldAndOffsetViewModel)?.FieldOffset,
                }
                : null,
        };
}
