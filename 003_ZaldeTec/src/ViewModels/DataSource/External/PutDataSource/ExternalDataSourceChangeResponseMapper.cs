/*
 * Turns a core SuccessResponse into the change response sent back, copying Success, Id and Errors
 * across unchanged.
 */
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.DataSource.External.PutDataSource;

internal static class ExternalDataSourceChangeResponseMapper
{
    internal static ExternalDataSourceChangeResponse ToExternalDataSourceChangeResponse(this SuccessResponse response)
    {
        return new ExternalDataSourceChangeResponse
        {
            Success = response.Success, Id = response.Id,
            Errors = response.Errors
        };
    }
}
