using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

/// <summary>
/// Reads the DashboardItem section of the stored parameters of a background process into
/// the parameters of its DTO. A process stored without that section gives null.
/// </summary>
public class ExportPdfDashboardItemBackgroundProcessParametersResolver
    : IValueResolver<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, ExportPdfDashboardItemBackgroundProcessParametersDto>
{
    public ExportPdfDashboardItemBackgroundProcessParametersDto Resolve((BackgroundProcess, (BackgroundProcessStatus, string)) source,
        BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto> destination, ExportPdfDashboardItemBackgroundProcessParametersDto destMember, ResolutionContext context)
    {
        var dashboardItem = source.Item1.Parameters?.DashboardItem;
        if (dashboardItem is null)
            return null;

        return new ExportPdfDashboardItemBackgroundProcessParametersDto(dashboardItem.Id, dashboardItem.Name);
    }
}
