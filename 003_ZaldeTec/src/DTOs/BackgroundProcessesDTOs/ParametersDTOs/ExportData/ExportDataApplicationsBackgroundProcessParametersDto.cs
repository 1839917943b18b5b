/*
 * Export parameters that wrap a list of application entries. ToString condenses them into one
 * line.
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;

public class ExportDataApplicationsBackgroundProcessParametersDto : IBackgroundProcessParametersDto
{
    public IEnumerable<ExportDataApplicationBackgroundProcessParametersDto> Applications { get; set; }


    public ExportDataApplicationsBackgroundProcessParametersDto(IEnumerable<ExportDataApplicationBackgroundProcessParametersDto> parameters)
    {
        Applications = parameters;
    }

    /// <summary>
    /// Appends one sentence per entry in enumeration order, and a null list gives an empty string.
    /// For example, two entries give "Application A, Id: 1. Application B, Id: 2. " with a trailing
    /// space.
    /// </summary>
    public override string ToString()
    {
        string result = string.Empty;
        if (Applications != null)
        {
            foreach (var applicationDto in Applications)
            {
                result += $"Application {applicationDto.ApplicationName}, Id: {applicationDto.ApplicationId}. ";
            }
        }

        return result;
    }
}
