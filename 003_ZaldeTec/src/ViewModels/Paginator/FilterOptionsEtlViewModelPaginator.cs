using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.ViewModels.Paginator;

/// <summary>
/// A page of the filter values of a data set being loaded (ETL): the request's page and search
/// text, the number of values, and the values.
/// </summary>
public sealed class FilterOptionsEtlViewModelPaginator : BasePaginator
{
    public int TotalCount { get; set; }

    public EtlFilterViewModel EtlFilterViewModel { get; set; }
}
