/*
 * Serves as the abstract base for field-property records and supplies a nullable field id whose
 * JSON key comes from naming options.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public abstract record ExternalDashboardItemFieldPropertiesResponse
{
    /// <summary>
    /// Идентификатор поля.
    /// </summary>
    public int? DashboardItemFieldId { get; init; }
}
