/*
 * Parameters for a PDF export of a single dashboard item, identified by id and name, with a
 * readable ToString.
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

public class ExportPdfDashboardItemBackgroundProcessParametersDto : IBackgroundProcessParametersDto
{
    public ExportPdfDashboardItemBackgroundProcessParametersDto(int dashboardItemId, string dashboardItemName)
    {
        DashboardItemId = dashboardItemId;
        DashboardItemName = dashboardItemName;
    }

    public int DashboardItemId { get; set; }
    public string DashboardItemName { get; set; }

    public override string ToString()
    {
        // A null or empty name prints as "no title". For example, id 5 gives "Dashboard Item no
        // title.Id: 5", with no space before Id.
        string title = string.IsNullOrEmpty(DashboardItemName) ? "no title" : DashboardItemName;
        return $"Dashboard Item {title}.Id: {DashboardItemId}";
    }
}
