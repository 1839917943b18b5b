/*
 * Turns a failed GeoServer HTTP response into a GeoServerResponseException with a localized
 * message chosen by status code, the status itself and the request URI. Successful responses pass
 * through with no effect.
 */
namespace ZaldeTec.Connectors.GeoServer.HTTP;

using ZaldeTec.Exceptions.GeoServer;

using System.Net;

using Microsoft.Extensions.Localization;

public sealed class HttpResponseMessageStatusInspector( IStringLocalizer<SharedResource> localizer ) : IHttpResponseMessageStatusInspector
{
    public void Check ( HttpResponseMessage httpResponseMessage )
    {
        if ( !httpResponseMessage.IsSuccessStatusCode )
        {
            string errorMeg;
            // Status 401 and 403 get their own messages. Every other non-success code, such as 404
            // or 500, falls to the generic request-error text.
            switch ( httpResponseMessage.StatusCode )
            {
                case HttpStatusCode.Unauthorized:
                    errorMeg = localizer[ "GeoServer.Unauthorized" ].ToString();
                    break;
                case HttpStatusCode.Forbidden:
                    errorMeg = localizer[ "GeoServer.Forbidden" ].ToString();
                    break;
                default:
                    errorMeg = localizer[ "GeoServer.ErrorRequest" ].ToString();
                    break;
            }

            throw new GeoServerResponseException(
                errorMeg,
                httpResponseMessage.StatusCode,
                httpResponseMessage.RequestMessage?.RequestUri!.AbsoluteUri );
        }
    }
}
