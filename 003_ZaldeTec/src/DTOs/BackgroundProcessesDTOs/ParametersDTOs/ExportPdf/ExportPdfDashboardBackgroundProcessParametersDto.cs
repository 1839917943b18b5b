/*
 * Parameters for a PDF export of one dashboard, holding its id and name. ToString renders
 * "Dashboard {name}. Id: {id}", and a null name prints as blank.
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

public class ExportPdfDashboardBackgroundProcessParametersDto : IBackgroundProcessParametersDto
{
    public ExportPdfDashboardBackgroundProcessParametersDto(int dashboardId, string dashboardName)
    {
        DashboardId = dashboardId;
        DashboardName = dashboardName;
    }

    public int DashboardId { get; set; }
    public string DashboardName { get; set; }

    public override string ToString()
    {
        return $"Dashboard {DashboardName}. Id: {DashboardId}";
    }
}
