/*
 * Parameters for a PDF export of one application, holding its id and name. ToString renders them
 * as "Application {name}. Id: {id}", for example "Application Sales. Id: 7".
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

public class ExportPdfApplicationBackgroundProcessParametersDto : IBackgroundProcessParametersDto
{
    public ExportPdfApplicationBackgroundProcessParametersDto(int applicationId, string applicationName)
    {
        ApplicationId = applicationId;
        ApplicationName = applicationName;
    }

    public int ApplicationId { get; set; }
    public string ApplicationName { get; set; }

    public override string ToString()
    {
        return $"Application {ApplicationName}. Id: {ApplicationId}";
    }
}
