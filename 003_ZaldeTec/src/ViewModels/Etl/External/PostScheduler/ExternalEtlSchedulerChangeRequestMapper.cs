/*
 * Turns the external scheduler change request into the internal DataSetSchedulerViewModel. The
 * schedule fields are copied one for one, and the nested increment settings become one of three
 * view models chosen by transfer mode. In every case ToEnum converts the external mode to
 * IncrementalTransferMode.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.External.PostScheduler;

internal static class ExternalEtlSchedulerChangeRequestMapper
{
    /// <summary>
    /// Builds a new view model on each call and reads no other state.
    /// </summary>
    internal static DataSetSchedulerViewModel ToDataSetSchedulerViewModel(
        this ExternalEtlSchedulerChangeRequest scheduler)
    {
        return
            new DataSetSchedulerViewModel
            {
                Enabled = scheduler.Enabled,
                CronExpression = scheduler.CronExpression,
                TimeZone = scheduler.TimeZone,
                EtlTableId = scheduler.EtlTableId,
                IncrementSettings = ToIncrementSettingsViewModel(scheduler.IncrementSettings)
            };
    }

    private static IIncrementSettingsViewModel? ToIncrementSettingsViewModel(
        this ExternalEtlSchedulerChangeIncrementSettingsRequest? settings)
    {
        // When settings is null, settings?.Type is null and falls to the discard arm, which
        // returns null. Any other mode, including values outside the named ones, gives a
        // SimpleIncrementSettingsViewModel. A missing FieldId or FieldOffset becomes 0, so ByField
        // with FieldId null maps to FieldId 0.
        return settings?.Type switch
        {
            ExternalIncrementalTransferMode.ByField
                => new IncrementSettingsWithFieldViewModel
                {
                    Type = settings.Type.ToEnum<IncrementalTransferMode>(),
                    FieldId = settings.FieldId ?? 0
                },
            ExternalIncrementalTransferMode.ByFieldAndOffset
                => new IncrementSettingsWithFieldAndOffsetViewModel
                {
                    Type = settings.Type.ToEnum<IncrementalTransferMode>(),
                    FieldId = settings.FieldId ?? 0,
                    FieldOffset = settings.FieldOffset ?? 0
                },
            _ => settings is not null
                    ? new SimpleIncrementSettingsViewModel
                    {
                        Type = settings.Type.ToEnum<IncrementalTransferMode>()
                    }
                    : null
        };
    }
}
