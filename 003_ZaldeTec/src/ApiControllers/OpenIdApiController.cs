/*
 * Handles the browser's return from an OpenID Connect provider. It finds the connector settings by
 * the route key and exchanges the code for user data. It then imports that user locally, issues
 * and stores an access and refresh token pair, sets the refresh-token cookie and writes a security
 * audit record. The steps depend on each other in order: tokens need the imported user, and the
 * cookie needs the new refresh token. Success and every exception inside the try block end in a
 * redirect to the login page with an openid query flag. An unknown key instead gets a plain 404.
 */
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Net;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// With no class-level route, "openid/{key}" on the action is the complete path.
    /// </summary>
    [ApiController]
	public sealed class OpenIdApiController : ControllerBase
    {
        /// <summary>
        /// Only used to read OpenIdUserConnectorSettings.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        private readonly IOpenIdProvider _openIdProvider;
        private readonly IImportUserService _importUserService;
        private readonly IJwtSecurityTokenService _jwtSecurityTokenService; 
        private readonly ICredentialsService _credentialsService;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly ILogger<OpenIdApiController> _logger;
        private readonly IUserTokenService _userTokenService;
        private readonly UserManager<ZaldeTecUser> _userManager;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IAuditService _auditService;

		public OpenIdApiController(
            ZaldeTecDatabaseContext db,
            IOpenIdProvider openIdProvider, 
            IImportUserService importUserService, 
            IJwtSecurityTokenService jwtSecurityTokenService,
			ICredentialsService credentialsService, 
            IStringLocalizer<SharedResource> localizer, 
            ILogger<OpenIdApiController> logger, 
            IUserTokenService userTokenService,
			UserManager<ZaldeTecUser> userManager,
			IHttpContextAccessor httpContextAccessor,
            IAuditService auditService
        )
        {
            _db = db;
            _openIdProvider = openIdProvider;
            _importUserService = importUserService;
            _jwtSecurityTokenService = jwtSecurityTokenService;
            _credentialsService = credentialsService;
            _localizer = localizer;
            _logger = logger;
            _userTokenService = userTokenService;
            _userManager = userManager;
            _httpContextAccessor = httpContextAccessor;
            _auditService = auditService;
        }

        [HttpGet("openid/{key}")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> LoginByOpenIdConnectorAsync([FromRoute] string key, string? code, CancellationToken cancellationToken)
        {
            // Connector is included because its Id is needed when importing the user.
            var targetConnector = await _db.OpenIdUserConnectorSettings
                .Include(s => s.Connector)
                .FirstOrDefaultAsync(f => f.Key == key, cancellationToken);

            if (targetConnector is null)
            {
                // This check sits outside the try, so an unknown key returns 404 rather than a
                // failed-login redirect.
                return NotFound();
            }
            try
            {
                var redirectUri = targetConnector.RedirectUriHost;
				// A trailing slash is required because relative URI resolution replaces the last
				// path segment of a base without one; a host ending in "/app" would otherwise lose
				// "app". The result points back at this same action.
				if (!redirectUri.EndsWith('/'))
				{
					redirectUri += '/';
				}
				redirectUri = new Uri(new Uri(redirectUri), "openid/" + key).ToString();

				_logger.LogInformation("OpenID redirect method. Url: {TargetConnectorUrl}, key: {Key}, clientId: {TargetConnectorClientId}, redirectUri: {S}"
					, 
					targetConnector.Url,
					key, 
					targetConnector.ClientId,
					redirectUri);

                // The stored client secret is decrypted before being handed to the provider.
                var encryptedClientSecret = _credentialsService.DecryptCredential(targetConnector.ClientSecret);

				var openIdUser = await _openIdProvider.GetTokenUserDataAsync(
					targetConnector.Url, code,
                    targetConnector.ClientId,
                    encryptedClientSecret,
					redirectUri, 
					targetConnector.EntryAttributes,
                    cancellationToken
				);

                // A user without a name cannot be imported; the throw lands in the catch and
                // yields a failed redirect with this localized text.
                if (openIdUser.Name is null) throw new Exception(_localizer["UsernameRequiredErrorMessage"].ToString());
                var user = await _importUserService.ImportOpenIdUserAsync(openIdUser, targetConnector.Connector.Id);

                var (accessToken, newRefreshToken) = await _jwtSecurityTokenService.GetNewAccessAndRefreshTokensAsync(user, cancellationToken);

                // The token pair is recorded with AuthenticationType.OpenId before the refresh
                // token is written to the cookie.
                await _userTokenService.AddNewUserTokenAsync(user.Id, accessToken, newRefreshToken, AuthenticationType.OpenId, cancellationToken);

                _httpContextAccessor.WriteRefreshTokenCookie(newRefreshToken);
				
                // The user is saved only when failed attempts were recorded, so LastLoginDate is
                // updated here only in that case.
                if (user.AccessFailedCount > 0)
                {
					user.AccessFailedCount = 0;
					user.LastLoginDate = DateTime.UtcNow;
					// Cancellation is checked by hand because UpdateAsync takes no token.
					cancellationToken.ThrowIfCancellationRequested();
					await _userManager.UpdateAsync(user);
				}

                // The audit record lists one changed parameter, the user name.
                var changeRecords = new List<ChangedParameterRecord>(1)
                {
					new ChangedParameterRecord
					{
						ParameterName = nameof(user.UserName),
						Value= user.UserName,
					},
				};
				await _auditService.AddSecurityAuditRecordAsync(
	                action: SecurityLoggableAction.Login,
	                importanceLevel: ImportanceLevel.Info,
	                operationObject: "User",
	                operationObjectName: user.UserName,
	                operationObjectAddress: user.Id,
	                changedParametersData: changeRecords,
	                operationResult: "Success",
	                message: "Login by user",
	                user: user);

				return Redirect($"~/login?openid=success");
            }
            catch(Exception e)
            {
                _logger.LogError(e, "An error occured on OpenID redirect");
                // The message is URL-encoded so characters such as '&' or spaces cannot break the
                // query string.
                var encodedMessage = WebUtility.UrlEncode(e.Message);
				return Redirect($"~/login?openid=failed&message={encodedMessage}");
			}
        }
	}
}
