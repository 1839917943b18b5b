/*
 * Converts a dashboard item into its export view with its fields in a fixed order.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.ExportExtensions.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;
using AutoMapper;

namespace ZaldeTec.ExportExtensions;

/// <summary>
/// Extensions for exporting Dashboard Item
/// </summary>
public static class DashboardItemExportExtensions
{
    /// <summary>
    /// Преобразует Элемент Дашборда в экспорт
    /// </summary>
    public static DashboardItemExportView Export(this DashboardItem dashboardItem, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var view = mapper.Map<DashboardItemExportView>(dashboardItem);
        // Fields sort by Type, then by Order with system fields and a missing Order last, then by
        // Id; e.g. same-Type fields A (Order 2), B (no Order), C (system, Order 1) give A, then B
        // and C by Id. A null field collection gives an empty list.
        view.Fields = dashboardItem.DashboardItemFields?.OrderBy(f => f.Type)
                                  .ThenBy(f => f.IsSystem ? int.MaxValue : f.Order ?? int.MaxValue)
                                  .ThenBy(f => f.Id)
                                  .Select(s => s.Export(mapper, settings))
                                  .ToList() ?? new List<DashboardItemFieldExportView>();

        return view;
    }
}
