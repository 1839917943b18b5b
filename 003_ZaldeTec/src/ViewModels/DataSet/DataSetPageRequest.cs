/*
 * Bundles paging, free-text search, sort and filter settings for a data set list request.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSet;

public sealed record DataSetPageRequest(
    int? PageNumber,
    int? PageSize,
    string SearchText,
    DataSetOrdering[] Sort,
    DataSetFilter Filters) : IFullRequest<DataSetViewModel, DataSetFilter, DataSetOrdering>
{
    /// <summary>
    /// Names Name, Description and DataSourceName as the string properties offered for search.
    /// </summary>
    public IEnumerable<Expression<Func<DataSetViewModel, string>>> GetSearchProperties()
        => this.Props(x => x.Name, x => x.Description, x => x.DataSourceName);
}
