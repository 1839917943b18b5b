/*
 * Carries a geo size setting: a range flag plus an optional exact value and optional bounds, none
 * of them validated here.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeGeoSizeRequest
    {
        public bool IsEnabledRange { get; init; }
        public int? ExactValue { get; init; }
        public int? Min { get; init; }
        public int? Max { get; init; }
    }
}
