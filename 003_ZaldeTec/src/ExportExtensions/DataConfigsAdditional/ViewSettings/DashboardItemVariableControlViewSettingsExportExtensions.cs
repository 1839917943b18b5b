/*
 * Exports a variable control's view settings: AutoMapper fills the view, and then an attached
 * expression is exported through the expression's own Export extension.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ExportExtensions.DataConfigs;
using DashboardItemVariableControlViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemVariableControlViewSettings;
using DashboardItemVariableControlViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemVariableControlViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemVariableControlViewSettingsExportExtensions
{
    public static DashboardItemVariableControlViewSettingsExportView Export(this DashboardItemVariableControlViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // The mapping runs first, so a non-null expression below replaces the profile's Expression
        // value.
        var exportView = mapper.Map<DashboardItemVariableControlViewSettingsExportView>(viewSettings);

        // map expression
        if (viewSettings.Expression != null) exportView.Expression = viewSettings.Expression.Export(mapper, settings);

        return exportView;
    }
}
