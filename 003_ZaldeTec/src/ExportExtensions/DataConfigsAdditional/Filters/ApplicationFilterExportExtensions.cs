/*
 * Exports an application filter through the static ApplicationMapper instead of AutoMapper, so its
 * output follows that mapper's hand-written rules.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;
using ApplicationFilterExportView = ZaldeTec.ViewModels.Application.ApplicationFilterExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class ApplicationFilterExportExtensions
{
    /// <summary>
    /// The mapper parameter is part of the shared Export signature, but the result comes from
    /// ApplicationMapper.
    /// </summary>
    public static ApplicationFilterExportView Export(this ApplicationFilter applicationFilter, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return ApplicationMapper.MapToApplicationFilterExportView(applicationFilter);
    }
}
