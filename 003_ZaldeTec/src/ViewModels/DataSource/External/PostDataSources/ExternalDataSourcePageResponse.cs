/*
 * Page returned to external callers: total count plus the page items.
 */
using ZaldeTec.ViewModels.DataSource.External.GetDataSources;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources;

public sealed record ExternalDataSourcePageResponse(
    int TotalCount,
    List<ExternalDataSourceResponse> Data);
