using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Mappers
{
    /// <summary>
    /// Класс хелпера для преобразования SuccessResponse в ExternalDashboardChangeResponse.
    /// </summary>
    internal static class ExternalDashboardChangeResponseMapper
    {
        /// <summary>
        /// Преобразование в ExternalDashboardChangeResponse.
        /// </summary>
        internal static ExternalDashboardChangeResponse ToExternalDashboardChangeResponse(this SuccessResponse response) =>
            new()
            {
                Success = response.Success,
                Id = response.Id,
                Errors = response.Errors,
            };
    }
}
