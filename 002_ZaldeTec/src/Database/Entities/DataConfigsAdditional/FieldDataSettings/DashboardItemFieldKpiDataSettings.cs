namespace ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;

/// <summary>
/// Additional paramaters for the field within the KPI chart
/// </summary>
public sealed class DashboardItemFieldKpiDataSettings: DashboardItemFieldBaseDataSettings
{
    /// <summary>
    /// Link for the Dashboard Item Sort
    /// </summary>
    public int CardSortId { get; set; }
    /// <summary>
    /// CardSortId is not nullable, so each KPI field setting needs a sort.
    /// </summary>
    public DashboardItemSort CardSort { get; set; }
}
