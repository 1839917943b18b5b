/*
 * Turns the current HTTP response into an uncached 401 challenge that asks the client to
 * authenticate with Negotiate.
 */
using Microsoft.AspNetCore.Http;

namespace ZaldeTec.UserAuth.ResponseAuthChanger;

public sealed class NegotiateResponseAuthChanger : IResponseAuthChanger
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public NegotiateResponseAuthChanger(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public void Unauthorize()
    {
        // Outside an active request HttpContext is null and this line throws; Append keeps earlier
        // header values.
        _httpContextAccessor.HttpContext!.Response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.WWWAuthenticate, "Negotiate");
        _httpContextAccessor.HttpContext.Response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.CacheControl, "no-cache");
        _httpContextAccessor.HttpContext.Response.StatusCode = 401;
    }
}
