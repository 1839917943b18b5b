/*
 * Converts a dashboard item's conditional display entity into its export view by handing every
 * field to the AutoMapper configuration registered for this pair of types.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemConditionalDisplay = ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay;
using DashboardItemConditionalDisplayExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemConditionalDisplayExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionDisplay;

public static class DashboardItemConditionalDisplayExportExtensions
{
    /// <summary>
    /// Extension method called as conditionalDisplay.Export(mapper), so the result depends only on
    /// how the injected mapper is configured.
    /// </summary>
    public static DashboardItemConditionalDisplayExportView Export(this DashboardItemConditionalDisplay conditionalDisplay, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemConditionalDisplayExportView>(conditionalDisplay);
        return exportView;
    }
}
