/*
 * Groups the string-valued geo shelf settings of a dashboard change request, with no parsing or
 * checks.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeGeoShelvesRequest
    {
        public string Coordinates { get; init; }
        public string Labels { get; init; }
        public string Size { get; init; }
    }
}
