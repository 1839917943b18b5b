using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.ViewModels.Paginator;

/// <summary>
/// A request for one page of the filter values of a data set being loaded (ETL), with search text.
/// </summary>
public class FilterOptionsEtlPaginator : BasePaginator
{
    public FilterOptionsEtlInput FilterOptionsEtlInput { get; set; } = new();

    /// <summary>
    /// True to run the query past the query result cache.
    /// </summary>
    public bool NoCache { get; set; }
}

/// <summary>
/// The data set whose filter values are asked for, and the data source they are read from.
/// </summary>
public class FilterOptionsEtlInput
{
    public int DataSetId { get; set; }

    public int DataSourceId { get; set; }

    /// <summary>
    /// The data set's query at its data source; its sample gives the fields.
    /// </summary>
    public string QueryString { get; set; }

    /// <summary>
    /// The column whose values are asked for, as named before the transformations.
    /// </summary>
    public string ColumnAlias { get; set; }

    /// <summary>
    /// The data set's transformations, applied before the values are read.
    /// </summary>
    public List<DataSetTransformationViewModel> Transformations { get; set; } = new();
}
