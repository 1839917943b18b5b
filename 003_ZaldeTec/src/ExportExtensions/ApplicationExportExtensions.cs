/*
 * Builds the export view of an application: the entity is mapped first, then each nested
 * collection is filled by calling the child's own Export with the same mapper and settings, so the
 * flags reach every level.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.ExportExtensions.GraphConfigs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application.AppExportModels;
using AutoMapper;
using ZaldeTec.ExportExtensions.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.ExportExtensions;

/// <summary>
/// Extensions for exporting Application
/// </summary>
public static class ApplicationExportExtensions
{
    /// <summary>
    /// Преобразовать Приложение в объект-экспорт.
    /// </summary>
    public static ApplicationExportView Export(this Application application, IMapper mapper, ExportSettingsEnum settings)
    {
        var exportApplicationData = (settings & ExportSettingsEnum.IncludeApplicationData) != 0;
        var isNeedResetIds = (settings & ExportSettingsEnum.ResetIds) != 0;
        
        var result = application.MapToApplicationExportView();

        // With IncludeApplicationData and ResetIds set the id becomes -1, with
        // IncludeApplicationData alone the original id is kept, and without IncludeApplicationData
        // it is null whatever ResetIds says.
        result.DatasourceId = exportApplicationData ? isNeedResetIds ? -1 : application.DatasourceId : null;

        // A null collection on the entity stays null in the view.
        result.FilterBookmarks =
            application.FilterBookmarks?.Select(b => b.Export(mapper, settings))
                .ToList();
        result.DashboardViews = application.Dashboards?.Select(d => d.Export(mapper, settings))
            .ToList();

        result.ViewSettings = application.ViewSettings?.Export(mapper, settings);

        // Unlike bookmarks and dashboards, missing references give an empty list.
        result.ExpressionApplicationReferences = application.ExpressionApplicationReferences
                                                     ?.Select(
                                                         e => e.Export(mapper, settings)).ToList() ??
                                                 new List<ExpressionApplicationReferenceExportView>();

        return result;
    }
}
