/*
 * Turns an internal success response holding an ApplicationInfoExportViewModel into the external
 * shape: the success flag and the data's Name pass through, the inner value's fields are copied
 * into an ExternalApplicationChangeResponse, and access modifiers go through a private helper.
 */
using ZaldeTec.Core.Responses;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Application.External.PutApplication;

internal static class ExternalApplicationChangeResponseMapper
{
    internal static ExternalSuccessWithDataResponse<ExternalApplicationChangeResponse>
        ToExternalApplicationChangeResponse(this SuccessWithDataResponse<ApplicationInfoExportViewModel> response)
    {
        // response.Data and response.Data.Value are read without checks, so both must be non-null;
        // only AccessModifiers may be null.
        return new ExternalSuccessWithDataResponse<ExternalApplicationChangeResponse>(
                response.Success,
                new ExternalBodyResponse<ExternalApplicationChangeResponse>(
                    response.Data.Name,
                    new ExternalApplicationChangeResponse
                    {
                        ApplicationId = response.Data.Value.ApplicationId,
                        ApplicationOriginalId = response.Data.Value.ApplicationOriginalId,
                        Name = response.Data.Value.Name,
                        Description = response.Data.Value.Description,
                        DirectoryId = response.Data.Value.DirectoryId,
                        Icon = response.Data.Value.Icon,
                        DatasourceId = response.Data.Value.DatasourceId,
                        DatasourceName = response.Data.Value.DatasourceName,
                        AccessModifiers = response.Data.Value.AccessModifiers.ToExternalApplicationResourceModifierResponse()
                    }
                )
            );
    }
    
    /// <summary>
    /// Called as an extension on a possibly null modifier, which the language allows, so the null
    /// check inside decides the result.
    /// </summary>
    private static ExternalApplicationChangeResourceModifierResponse ToExternalApplicationResourceModifierResponse(this ResourceModifierViewModel modifier)
    {
        if (modifier is not null)
        {
            return new ExternalApplicationChangeResourceModifierResponse
            {
                Self = modifier.Self,
                Children = modifier.Children,
                Parent = modifier.Parent
            };
        }
        
        return null;
    }
}
