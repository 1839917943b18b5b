namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

/// <summary>
/// Filter from the Dimension
/// </summary>
public sealed class DashboardItemFilter
{
    public int Id { get; set; }
    
    /// <summary>
    /// Internal link
    /// </summary>
    public int DashboardItemId { get; set; }
    public DashboardItem DashboardItem { get; set; }

    /// <summary>
    /// This joins a dimension filter to one dashboard item. Both keys are required.
    /// </summary>
    public int FilterId { get; set; }
    public DimensionFilter Filter { get; set; }
}
