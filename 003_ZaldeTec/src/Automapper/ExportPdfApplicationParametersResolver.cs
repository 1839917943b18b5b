using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

namespace ZaldeTec.Automapper;

/// <summary>
/// Builds the application section of the stored parameters from the parameters DTO of an export.
/// </summary>
public class ExportPdfApplicationParametersResolver
    : IValueResolver<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters, ApplicationParameter>
{
    public ApplicationParameter Resolve(ExportPdfApplicationBackgroundProcessParametersDto source, BackgroundProcessParameters destination,
        ApplicationParameter destMember, ResolutionContext context)
    {
        return new() { Id = source.ApplicationId, Name = source.ApplicationName };
    }
}
