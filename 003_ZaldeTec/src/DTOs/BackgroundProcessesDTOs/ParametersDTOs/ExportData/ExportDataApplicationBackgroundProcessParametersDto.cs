/*
 * Read-only id-and-name pair for one application, used as an entry in the multi-application export
 * parameters. Both values are set only by the constructor.
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;

public class ExportDataApplicationBackgroundProcessParametersDto
{
    public int ApplicationId { get;}
    public string ApplicationName { get;}

    public ExportDataApplicationBackgroundProcessParametersDto(int applicationId, string applicationName)
    {
        ApplicationId = applicationId;
        ApplicationName = applicationName;
    }
}
