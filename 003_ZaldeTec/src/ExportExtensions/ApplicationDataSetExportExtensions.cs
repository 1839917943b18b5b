using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application.AppExportModels;
using AutoMapper;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.ExportExtensions;

/// <summary>
/// Extensions for exporting Application Dataset
/// </summary>
public static class ApplicationDataSetExportExtensions
{
    /// <summary>
    /// Преобразовать Набор Данных Приложения в объект-экспорт.
    /// </summary>
    public static ApplicationDataSetExportView Export(this ApplicationDataSet applicationDataSet, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        return applicationDataSet.MapToApplicationDataSetExportView();
    }
}
