using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;

namespace ZaldeTec.Automapper;

/// <summary>
/// Builds the applications section of the stored parameters from the parameters DTO of an export.
/// </summary>
public class ExportDataApplicationsParametersResolver
    : IValueResolver<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters, ApplicationsParameter>
{
    public ApplicationsParameter Resolve(ExportDataApplicationsBackgroundProcessParametersDto source, BackgroundProcessParameters destination,
        ApplicationsParameter destMember, ResolutionContext context)
    {
        return new()
        {
            ApplicationParameters = source.Applications
                .Select(x => new ApplicationParameter { Id = x.ApplicationId, Name = x.ApplicationName })
                .ToList()
        };
    }
}
