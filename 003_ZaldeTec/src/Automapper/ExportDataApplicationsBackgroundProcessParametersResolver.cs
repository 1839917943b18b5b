using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

/// <summary>
/// Reads the Applications section of the stored parameters of a background process into
/// the parameters of its DTO. A process stored without that section gives null.
/// </summary>
public class ExportDataApplicationsBackgroundProcessParametersResolver
    : IValueResolver<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, ExportDataApplicationsBackgroundProcessParametersDto>
{
    public ExportDataApplicationsBackgroundProcessParametersDto Resolve((BackgroundProcess, (BackgroundProcessStatus, string)) source,
        BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto> destination, ExportDataApplicationsBackgroundProcessParametersDto destMember, ResolutionContext context)
    {
        var applications = source.Item1.Parameters?.Applications;
        if (applications is null)
            return null;

        return new ExportDataApplicationsBackgroundProcessParametersDto(applications.ApplicationParameters
            .Select(x => new ExportDataApplicationBackgroundProcessParametersDto(x.Id, x.Name))
            .ToList());
    }
}
