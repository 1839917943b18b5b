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
}
