namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// Properties of a sort entry of a dashboard change: the dimension or the measure/formula sort
/// properties. ExternalDashboardChangeSortPropertiesRequestConverter picks the type.
/// </summary>
public interface IExternalDashboardChangeSortPropertiesRequest
{
}
