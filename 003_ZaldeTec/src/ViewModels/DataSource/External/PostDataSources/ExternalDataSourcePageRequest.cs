/*
 * Carries paging, free-text search, sort order, column filters and selected data source ids for a
 * listing request; every member is optional and set through init accessors.
 */
using System.Collections.Generic;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources;

public sealed record ExternalDataSourcePageRequest
{
    public int? PageNumber { get; init; }
    public int? PageSize { get; init; }
    public string SearchText { get; init; }
    public ExternalDataSourceOrderingRequest[] Sort { get; init; }
    public ExternalDataSourceFilterRequest Filters { get; init; }
    public IEnumerable<int> SelectedDataSources { get; init; }
    public int? CurrentDataSourceId { get; init; }
}
