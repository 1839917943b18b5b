using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A data set with its fields, transformations and load state.
/// </summary>
public class DataSetViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public DateTime? DateModified { get; set; }

    public DateTime CreateDate { get; set; }

    public int DataSourceId { get; set; }

    /// <summary>
    /// Name of the data source type.
    /// </summary>
    public string? DataSourceType { get; set; }

    public DataSourceType? DataSourceTypeId { get; set; }

    /// <summary>
    /// Parameters of the data set by name.
    /// </summary>
    public Dictionary<string, string>? Params { get; set; }

    public DataSetFieldViewModel[]? Fields { get; set; }

    public DataSetTransformationViewModel[]? Transformations { get; set; }

    public int? EtlLoadStatus { get; set; }

    public string? EtlLoadComment { get; set; }

    public DateTime? EtlLoadedDateTime { get; set; }

    public DateTime? EtlPlanedDateTime { get; set; }

    public int? EtlLoadStatusPrev { get; set; }

    public string? DataSourceName { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public ResourceModifierViewModel? AccessModifiers { get; set; }

    public Guid? ApplicationId { get; set; }

    /// <summary>
    /// Starts a load after saving.
    /// </summary>
    public bool EtlTransferStart { get; set; }

    /// <summary>
    /// Starts the load even when one is running.
    /// </summary>
    public bool ForceTransferStart { get; set; }

    public int? ParentDatasetId { get; set; }

    public bool HasChildren { get; set; }

    /// <summary>
    /// The data set is queried in its source, not loaded into the warehouse.
    /// </summary>
    public bool IsDirect { get; set; }

    public EtlTableType Type { get; set; }
}
