// ReSharper disable InconsistentNaming

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostTextualDataSets;

internal static class ExternalAdminTextualDataSetsMapper
{
    /// <summary>
    /// Copies the page number, page size and dataset id filter unchanged, so any of them left null
    /// in the request stays null here.
    /// </summary>
    internal static TextualDatasetsTransformationsRequest 
        ToTextualDatasetsTransformationsRequest(this ExternalAdminTextualDataSetsRequest request) =>
        new()
        {
            PageNumber = request.PageNumber,
            PageSize = request.PageSize,
            DataSetIds = request.DataSetIds
        };

    /// <summary>
    /// TotalCount comes from the page itself, not from the number of items in Data. ConvertAll
    /// builds a new list in the same order, but each TextualTransformations list is assigned by
    /// reference rather than copied.
    /// </summary>
    internal static ExternalAdminTextualDataSetsResponse ToExternalAdminTextualDataSetsResponse(
        this Core.Query.PagedList<TextualDataSetTransformationsViewModel> page) =>
        new(
            TotalCount: page.TotalCount, 
            Data: page.Data.ConvertAll<ExternalAdminTextualDataSetResponse>(dataSet => new ExternalAdminTextualDataSetResponse
            {
                DataSetId = dataSet.DataSetId,
                DataSetName = dataSet.DataSetName,
                SelectDataSetRawQuery = dataSet.SelectDataSetRawQuery,
                TextualTransformations = dataSet.TextualTransformations
            })
        );
}
