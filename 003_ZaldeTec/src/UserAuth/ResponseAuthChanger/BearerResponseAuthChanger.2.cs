/*
 * Marks the current HTTP response as an unauthenticated bearer challenge: Unauthorize appends
 * WWW-Authenticate: Bearer and Cache-Control: no-cache headers and sets status 401. It requires an
 * active HttpContext from the accessor.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace ZaldeTec.UserAuth.ResponseAuthChanger;

public sealed class BearerResponseAuthChanger : IResponseAuthChanger
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    
    public BearerResponseAuthChanger(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }
    
    public void Unauthorize()
    {
        _httpContextAccessor.HttpContext.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
        _httpContextAccessor.HttpContext.Response.Headers.Append(HeaderNames.CacheControl, "no-cache");
        _httpContextAccessor.HttpContext.Response.StatusCode = 401;
    }
}
