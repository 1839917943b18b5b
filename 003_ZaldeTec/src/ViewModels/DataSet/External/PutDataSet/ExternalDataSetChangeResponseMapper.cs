/*
 * Turns an internal SuccessResponse into the external reply by copying its Success, Id and Errors
 * values unchanged.
 */
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet;

internal static class ExternalDataSetChangeResponseMapper
{
    internal static ExternalDataSetChangeResponse ToExternalDataSetChangeResponse(this SuccessResponse response)
    {
        return new ExternalDataSetChangeResponse
        {
            Success = response.Success,
            Id = response.Id,
            Errors = response.Errors
        };
    }
}
