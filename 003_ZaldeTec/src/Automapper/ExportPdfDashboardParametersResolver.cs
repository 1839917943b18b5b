using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

namespace ZaldeTec.Automapper;

/// <summary>
/// Builds the dashboard section of the stored parameters from the parameters DTO of an export.
/// </summary>
public class ExportPdfDashboardParametersResolver
    : IValueResolver<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters, DashboardParameter>
{
    public DashboardParameter Resolve(ExportPdfDashboardBackgroundProcessParametersDto source, BackgroundProcessParameters destination,
        DashboardParameter destMember, ResolutionContext context)
    {
        return new() { Id = source.DashboardId, Name = source.DashboardName };
    }
}
