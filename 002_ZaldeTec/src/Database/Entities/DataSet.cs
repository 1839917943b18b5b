using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A dataset: a table read from a data source (directly or loaded into the data warehouse), with
/// its fields, parameters and transformations. Stored in EtlTables beside SectionAccessTable (TPH).
/// </summary>
public class DataSet : EtlTable, IResourceWithOwner<int>
{
    /// <summary>
    /// Идентификатор источника данных
    /// </summary>
    public int DataSourceId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Query { get; set; }

    /// <summary>
    /// True when queries run against the source; false when the data is loaded into the warehouse.
    /// </summary>
    public bool IsDirect { get; set; }

    public ZaldeTecUser? Owner { get; set; }

    public List<DataSetField> Fields { get; set; } = [];

    public List<DataSetParameter> Parameters { get; set; } = [];

    public List<DataSetTransformation> DataSetTransformations { get; set; } = [];

    public DataSetLoadScheduler? LoadScheduler { get; set; }

    public List<ApplicationDataSet> ApplicationDataSets { get; set; } = [];
}
