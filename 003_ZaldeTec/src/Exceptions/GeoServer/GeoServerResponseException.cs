/*
 * Carries the HTTP status code and request URI of a GeoServer response, alongside an optional
 * message and inner exception. Every constructor requires both values and stores them in public
 * readonly fields, so they are fixed once the exception exists.
 */
using ZaldeTec.Core.Exceptions;
using System.Net;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class GeoServerResponseException : BusinessException
{
    public readonly HttpStatusCode StatusCode;
    public readonly string RequestUri;

    public GeoServerResponseException(HttpStatusCode statusCode, string requestUri) : base()
    {
        StatusCode = statusCode;
        RequestUri = requestUri;
    }

    public GeoServerResponseException(string message, HttpStatusCode statusCode, string requestUri) : base(message) 
    {
        StatusCode = statusCode;
        RequestUri = requestUri;
    }

    public GeoServerResponseException(string message, Exception inner, HttpStatusCode statusCode, string requestUri) : base(message, inner) 
    {
        StatusCode = statusCode;
        RequestUri = requestUri;
    }
}
