using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

/// <summary>
/// Reads the Application section of the stored parameters of a background process into
/// the parameters of its DTO. A process stored without that section gives null.
/// </summary>
public class ExportPdfApplicationBackgroundProcessParametersResolver
    : IValueResolver<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, ExportPdfApplicationBackgroundProcessParametersDto>
{
    public ExportPdfApplicationBackgroundProcessParametersDto Resolve((BackgroundProcess, (BackgroundProcessStatus, string)) source,
        BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto> destination, ExportPdfApplicationBackgroundProcessParametersDto destMember, ResolutionContext context)
    {
        var application = source.Item1.Parameters?.Application;
        if (application is null)
            return null;

        return new ExportPdfApplicationBackgroundProcessParametersDto(application.Id, application.Name);
    }
}
