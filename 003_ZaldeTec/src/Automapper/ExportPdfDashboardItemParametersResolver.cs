using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

namespace ZaldeTec.Automapper;

/// <summary>
/// Builds the dashboard item section of the stored parameters from the parameters DTO of an export.
/// </summary>
public class ExportPdfDashboardItemParametersResolver
    : IValueResolver<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters, DashboardItemParameter>
{
    public DashboardItemParameter Resolve(ExportPdfDashboardItemBackgroundProcessParametersDto source, BackgroundProcessParameters destination,
        DashboardItemParameter destMember, ResolutionContext context)
    {
        return new() { Id = source.DashboardItemId, Name = source.DashboardItemName };
    }
}
