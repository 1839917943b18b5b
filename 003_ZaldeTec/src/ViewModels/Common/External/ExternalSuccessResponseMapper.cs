using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.Common.External;

internal static class ExternalSuccessResponseMapper
{
    /// <summary>
    /// Copies the shared success response into the external contract field by field, nulls
    /// included.
    /// </summary>
    internal static T ToExternalSuccessResponse<T>(this SuccessResponse response)
        where T : BaseExternalSuccessResponse, new()
    {
        return new T
        {
            Success = response.Success,
            Id = response.Id,
            Errors = response.Errors
        };
    }
}
