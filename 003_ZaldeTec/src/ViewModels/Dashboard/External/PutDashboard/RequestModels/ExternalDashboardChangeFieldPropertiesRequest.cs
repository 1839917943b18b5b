/*
 * Abstract base record for derived requests; carries an optional, nullable DashboardItemFieldId.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public abstract record ExternalDashboardChangeFieldPropertiesRequest
{
    public int? DashboardItemFieldId { get; init; }
}
