/*
 * Date span given by a From date and a To date.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed record ExternalDataSourceDateRangeRequest
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
}
