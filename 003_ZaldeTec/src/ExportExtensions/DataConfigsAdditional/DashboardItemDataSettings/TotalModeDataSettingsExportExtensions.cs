/*
 * Builds the export view for total mode data settings by copying four values by hand, taking the
 * dashboard item id from the parent data settings rather than from the entity itself.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using TotalModeDataSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings.TotalModeDataSettings;
using TotalModeDataSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.TotalModeDataSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.DashboardItemDataSettings;

public static class TotalModeDataSettingsExportExtensions
{
    public static TotalModeDataSettingsExportView Export(this TotalModeDataSettings dataSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // DashboardItemDataSettings is dereferenced, so the parent navigation must be loaded. If
        // it is null, a NullReferenceException is thrown before any view is returned.
        var exportView = new TotalModeDataSettingsExportView
        {
            DashboardItemId = dataSettings.DashboardItemDataSettings.DashboardItemId,
            DashboardItemFieldId = dataSettings.DashboardItemFieldId,
            ModeType = dataSettings.ModeType,
            TotalMode = dataSettings.TotalMode
        };

        return exportView;
    }
}
