/*
 * Exports application view settings through the static ApplicationMapper rather than AutoMapper,
 * so the exported fields follow that mapper's dedicated method.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ApplicationViewSettings = ZaldeTec.Database.Entities.GraphConfigs.ApplicationViewSettings;
using ApplicationViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.ApplicationViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.GraphConfigs;

public static class ApplicationViewSettingsExportExtensions
{
    /// <summary>
    /// The mapper argument exists to match the other Export signatures, but the result comes from
    /// ApplicationMapper.
    /// </summary>
    public static ApplicationViewSettingsExportView Export(this ApplicationViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return ApplicationMapper.MapToApplicationViewSettingsExportView(viewSettings);
    }
}
