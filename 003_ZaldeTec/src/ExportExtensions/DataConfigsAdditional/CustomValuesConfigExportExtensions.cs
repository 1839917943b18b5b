/*
 * Builds the export view for a custom values config by hand: it copies the dashboard item id and
 * type, and exports the linked expression through that expression's own Export extension.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.ExportExtensions.DataConfigs;
using CustomValuesConfig = ZaldeTec.Database.Entities.DataConfigsAdditional.CustomValuesConfig;
using CustomValuesConfigExportView = ZaldeTec.ViewModels.Application.AppExportModels.CustomValuesConfigExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional;

public static class CustomValuesConfigExportExtensions
{
    public static CustomValuesConfigExportView Export(this CustomValuesConfig config, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // Fields are assigned explicitly so that a null ExpressionId can be replaced. For example,
        // ExpressionId null with Expression null yields ExpressionId -1 and Expression null, while
        // ExpressionId 7 is copied unchanged.
        var exportView = new CustomValuesConfigExportView
        {
            DashboardItemId = config.DashboardItemId,
            ExpressionId = config.ExpressionId ?? -1, // mark that the custom value is a constant
            Expression = config.Expression?.Export(mapper), // is null also if expression is a constant 
            Type = config.Type,
        };

        return exportView;
    }
}
