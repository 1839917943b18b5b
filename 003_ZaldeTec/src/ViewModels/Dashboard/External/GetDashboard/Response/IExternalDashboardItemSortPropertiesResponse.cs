namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

/// <summary>
/// Properties of a sort entry: one of the sort property responses (dimension, measure or formula,
/// pivot, heat map). ExternalDashboardItemSortPropertiesResponseConverter picks the type.
/// </summary>
public interface IExternalDashboardItemSortPropertiesResponse
{
}
