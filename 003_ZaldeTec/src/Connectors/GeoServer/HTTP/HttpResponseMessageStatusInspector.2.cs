/*
 * Turns a non-success HTTP response into a GeoServerResponseException that carries a localized
 * message, the status code and the request URI; success responses pass through with no effect.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using System.Net;

namespace ZaldeTec.Connectors.GeoServer.HTTP;

public sealed class HttpResponseMessageStatusInspector : IHttpResponseMessageStatusInspector
{
    private readonly IStringLocalizer<Models.GeoAnalytics.GeoServer> _localizer;
        
    public HttpResponseMessageStatusInspector(IStringLocalizer<Models.GeoAnalytics.GeoServer> localizer)
    {
        _localizer = localizer;
    }
        
    public void Check(HttpResponseMessage httpResponseMessage)
    {
        if (httpResponseMessage.IsSuccessStatusCode) 
            return;

        // 401 and 403 have their own localized keys, and every other failure status, such as 404
        // or 500, falls back to ErrorRequest.
        var errorMessage = httpResponseMessage.StatusCode switch
        {
            HttpStatusCode.Unauthorized => _localizer["Unauthorized"].ToString(),
            HttpStatusCode.Forbidden => _localizer["Forbidden"].ToString(),
            _ => _localizer["ErrorRequest"].ToString()
        };
            
        // The URI is null when the response has no request message.
        throw new GeoServerResponseException(errorMessage, httpResponseMessage.StatusCode, httpResponseMessage.RequestMessage?.RequestUri.AbsoluteUri);
    }
}
