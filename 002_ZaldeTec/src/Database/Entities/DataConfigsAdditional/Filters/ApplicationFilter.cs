/*
 * Join record attaching a dimension filter to an application; both keys are non-nullable ints, so
 * each row needs both sides.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

/// <summary>
/// Dimension Filter For Application
/// </summary>
public sealed class ApplicationFilter
{
    public int Id { get; set; }
    
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    
    public int FilterId { get; set; }
    public DimensionFilter Filter { get; set; }
}
