/*
 * Wraps a paged list of data set view models into the external page response. TotalCount passes
 * through unchanged, and ConvertAll converts each item in its original order.
 */
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets;

internal static class ExternalDataSetPageResponseMapper
{
    #region Interal to ExternalDataSet

    internal static ExternalDataSetPageResponse ToExternalDataSetPageResponse(
        this PagedList<DataSetViewModel> page
    )
        => new(page.TotalCount, page.Data.ConvertAll(dataSet => dataSet.ToExternalDataSetResponse()));

    #endregion Interal to ExternalDataSet
}
