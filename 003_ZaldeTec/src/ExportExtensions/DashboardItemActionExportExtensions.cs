using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;
using AutoMapper;

namespace ZaldeTec.ExportExtensions;

/// <summary>
/// Extensions for exporting Dashboard Item Actions
/// </summary>
public static class DashboardItemActionExportExtensions
{
    #region Bookmark
    
    /// <summary>
    /// Преобразует Действие элемента дашборда с закладками в экспорт
    /// </summary>
    public static DashboardItemBookmarkActionExportView Export(this DashboardItemBookmarkAction bookmarkAction, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        // Both action exports are a plain AutoMapper mapping. The overload that runs is chosen by
        // the static type of the action the caller holds.
        return mapper.Map<DashboardItemBookmarkActionExportView>(bookmarkAction);
    }
    
    #endregion
    
    #region Navigation
    
    /// <summary>
    /// Преобразует Действие навигации в экспорт
    /// </summary>
    public static DashboardItemNavigationActionExportView Export(this NavigationAction navigationAction, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        return mapper.Map<DashboardItemNavigationActionExportView>(navigationAction);
    }
    
    #endregion
}
