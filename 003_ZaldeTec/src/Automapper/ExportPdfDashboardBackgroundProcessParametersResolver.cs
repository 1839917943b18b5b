using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

/// <summary>
/// Reads the Dashboard section of the stored parameters of a background process into
/// the parameters of its DTO. A process stored without that section gives null.
/// </summary>
public class ExportPdfDashboardBackgroundProcessParametersResolver
    : IValueResolver<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, ExportPdfDashboardBackgroundProcessParametersDto>
{
    public ExportPdfDashboardBackgroundProcessParametersDto Resolve((BackgroundProcess, (BackgroundProcessStatus, string)) source,
        BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto> destination, ExportPdfDashboardBackgroundProcessParametersDto destMember, ResolutionContext context)
    {
        var dashboard = source.Item1.Parameters?.Dashboard;
        if (dashboard is null)
            return null;

        return new ExportPdfDashboardBackgroundProcessParametersDto(dashboard.Id, dashboard.Name);
    }
}
