using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// A data source as listed to the user.
/// </summary>
public class DataSourceViewModel
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    /// <summary>
    /// Name of the data source type.
    /// </summary>
    public string Type { get; set; } = null!;

    public string? OwnerId { get; set; }

    public string OwnerName { get; set; } = null!;

    public DateTime CreateDate { get; set; }

    /// <summary>
    /// The <see cref="DataSourceCategory"/> as a number.
    /// </summary>
    public int Category { get; set; }

    public DataSourceType? DataSourceTypeId { get; set; }

    public ResourceModifierViewModel? AccessModifiers { get; set; }

    /// <summary>
    /// Some data sets of the source are queried in the source directly.
    /// </summary>
    public bool HasDirectDataSets { get; set; }

    /// <summary>
    /// Some data sets of the source are loaded into the warehouse.
    /// </summary>
    public bool HasLoadableDataSets { get; set; }
}
