/*
 * Carries the required start and end instants of a date-range page request.
 */
namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

public sealed record ExternalDataSetPageDateRangeRequest
{
    public required DateTimeOffset From { get; init; }
    public required DateTimeOffset To { get; init; }
}
