/*
 * Turns a core PagedList of data source view models into the external page response. It keeps
 * TotalCount and converts each item, in order, with ToExternalDataSourceResponse.
 */
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.DataSource.External.GetDataSources;
using static ZaldeTec.ViewModels.DataSource.External.GetDataSources.ExternalDataSourceResponseMapper;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources;

internal static class ExternalDataSourcePageResponseMapper
{
    internal static ExternalDataSourcePageResponse ToExternalDataSourcePageResponse(
        this PagedList<DataSourceViewModel> page)
    {
        return new ExternalDataSourcePageResponse(
            page.TotalCount,
            page.Data.ConvertAll(source => source.ToExternalDataSourceResponse()));
    }
}
