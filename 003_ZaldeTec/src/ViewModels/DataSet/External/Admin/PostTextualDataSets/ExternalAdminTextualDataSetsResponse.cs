/*
 * One page of textual dataset entries, paired with the total count the paged source supplies.
 */
namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostTextualDataSets;

public sealed record ExternalAdminTextualDataSetsResponse(
    int TotalCount, 
    List<ExternalAdminTextualDataSetResponse> Data);
