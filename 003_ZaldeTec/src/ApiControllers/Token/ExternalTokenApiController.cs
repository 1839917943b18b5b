/*
 * Exposes an anonymous POST token endpoint under api/external/v0 that exchanges a user name and
 * password for a token in the external response shape. The base class's AuthenticateToken does the
 * authentication. A success is rebuilt with ToExternalTokenResponse, and any other result passes
 * through unchanged.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using ZaldeTec.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.ViewModels.Token.External.PostToken;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http;

namespace ZaldeTec.ApiControllers.Token
{
    /// <summary>
    /// token api controller
    /// </summary>
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ApiController]
    [Tags("Token External API")]
    public sealed class ExternalTokenApiController : TokenApiControllerBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ExternalTokenApiController(
            IUserAuthService userAuthService, 
            ILogger<TokenApiController> logger, 
            IStringLocalizer<TokenApiController> localizer, 
            IMapper mapper, 
            IHttpContextAccessor httpContextAccessor, 
            IStringLocalizer<SharedResource> sharedLocalizer)
            : base(userAuthService, logger, localizer, mapper, httpContextAccessor, sharedLocalizer)
        {
        }

        /// <summary>
        /// User authentication.
        /// </summary>
        /// <param name="credentials">user credentials</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <returns>json web token</returns>
        [HttpPost("token")]
        [AllowAnonymous]
        [ProducesResponseType(typeof(ExternalTokenResponse), StatusCodes.Status200OK)]
        public async Task<IActionResult> Token([FromBody] ExternalTokenRequest credentials, CancellationToken cancellationToken)
        {
            // The base method returns a full IActionResult, not a plain user, so the outcome has
            // to be inspected before it can be reshaped.
            var authenticateResult = await AuthenticateToken(credentials.UserName, credentials.Password, cancellationToken);

            // Only an OkObjectResult whose Value is an AuthenticatedUserDto counts as success, and
            // the pattern binds it to authenticatedUser in the same step.
            if (authenticateResult is not OkObjectResult {Value: AuthenticatedUserDto authenticatedUser })
            {
                // Failure responses, and any Ok carrying another value, are returned as they are,
                // so the caller gets the base class's status code and body.
                return authenticateResult;
            }

            // The authenticated user is mapped to the external token format and wrapped in a new
            // 200 response.
            return Ok(authenticatedUser.ToExternalTokenResponse());
        }
    }
}
