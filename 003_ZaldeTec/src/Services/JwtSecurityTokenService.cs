/*
 * Issues and validates HMAC-SHA256 signed JWTs for users: an access token carrying identity,
 * license and admin-permission claims, and a longer-lived refresh token whose expiry is tracked by
 * a scheduled Hangfire job. Every signing and validation path derives the symmetric key from the
 * same configured TokenKey, so tokens built here validate in GetUserClaimsFromToken. The
 * GetNewAccessAndRefreshTokensAsync overloads resolve the user and lifetime, then build the access
 * token before the refresh token. Building the refresh token replaces any pending expiry job for
 * that user whose id is still held in the memory cache.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services.AdminPermissions;

namespace ZaldeTec.Services;

public sealed class JwtSecurityTokenService : IJwtSecurityTokenService
{
  private readonly EncryptionSettings _encryptionSettings;
  private readonly ZaldeTecDatabaseContext _db;
  private readonly UserManager<ZaldeTecUser> _userManager;
  private readonly ILogger<JwtSecurityTokenService> _logger;
  private readonly IMemoryCache _memoryCache;
  private readonly ITokenLifetimeService _tokenLifetimeService;
  private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
  private readonly ILicensesService _licensesService;
  private readonly ISettingsService _settingsService;
  private readonly IAuditService _auditService;
  private readonly IUserTokenService _userTokenService;

  public JwtSecurityTokenService(
      IOptions<EncryptionSettings> encryptionSettings,
      ZaldeTecDatabaseContext db,
      UserManager<ZaldeTecUser> userManager,
      ILogger<JwtSecurityTokenService> logger,
      IMemoryCache memoryCache,
      ITokenLifetimeService tokenLifetimeService,
      IAdminAccessRelationshipsService adminAccessRelationshipsService,
      ILicensesService licensesService,
      ISettingsService settingsService,
      IAuditService auditService,
      IUserTokenService userTokenService
  )
  {
    // The settings object is captured once here, and every key read below goes through it.
    _encryptionSettings = encryptionSettings.Value;
    _db = db;
    _userManager = userManager;
    _logger = logger;
    _memoryCache = memoryCache;
    _tokenLifetimeService = tokenLifetimeService;
    _adminAccessRelationshipsService = adminAccessRelationshipsService;
    _licensesService = licensesService;
    _settingsService = settingsService;
    _auditService = auditService;
    _userTokenService = userTokenService;
  }


  /// <summary>
  /// Builds a token with only a fixed Name claim and the caller's expiry, signed like the user
  /// tokens, so it passes GetUserClaimsFromToken until it expires; no issuer, audience or
  /// not-before is set.
  /// </summary>
  public string CreateNewTicketUser(DateTime expires, CancellationToken cancellationToken = default)
  {
    var claims = new List<Claim>
        {
            new (ClaimTypes.Name, "TicketUser"),
        };
    var key = _encryptionSettings.TokenKey;
    var credentials = new SigningCredentials(
        new SymmetricSecurityKey(
            Encoding.UTF8.GetBytes(key)
        ),
        SecurityAlgorithms.HmacSha256
    );

    var token = new JwtSecurityToken(
        new JwtHeader(credentials),
        new JwtPayload(issuer: null, audience: null, claims: claims, notBefore: null, expires: expires, issuedAt: DateTime.UtcNow)
    );

    return new JwtSecurityTokenHandler().WriteToken(token);
  }

  /// <summary>
  /// The refresh token lives lifeTime + inactivityTime minutes, so settings of 15 and 30 give 45
  /// minutes, and it carries only the user name and a purpose of refresh, with no sub or permission
  /// claims.
  /// </summary>
  private async Task<JwtSecurityToken> GetJwtRefreshToken(ZaldeTecUser user, CancellationToken cToken = default)
  {
    var claimsJwt = new List<Claim>
    {
       new (ClaimTypes.Name,user.UserName!),
       new ("purpose", "refresh")
    };

    var tokenLifetimeSettings = _settingsService.GetSettingsByGroup<TokenLifetimeSettings>();

    var lifeTime = tokenLifetimeSettings.TokenLifeTime.GetValue<int>();
    var inactivityTime = tokenLifetimeSettings.InactivityTime.GetValue<int>();

    var nowTime = DateTime.UtcNow;

    var token = new JwtSecurityToken(
        new JwtHeader(GetSigningCredentials()),
        new JwtPayload(issuer: null, audience: null, claims: claimsJwt, notBefore: null, expires: nowTime.AddMinutes(lifeTime + inactivityTime), issuedAt: nowTime));

    // This per-user cache key holds the Hangfire id of the pending expiry job; deleting that job
    // first stops an older token's expiry event from firing after a newer refresh token was
    // issued, as long as the id is still cached.
    var jobToCancelId = "ref-" + user.Id;

    if (_memoryCache.TryGetValue(jobToCancelId, out string? backgroundJobId))
    {
      BackgroundJob.Delete(backgroundJobId);
    }

    try
    {
      // The job runs when this refresh token expires, and the cache entry gets the same span so it
      // drops out around the time the job fires; scheduling failures are only logged, so the token
      // is still returned without an expiry job.
      var securityAuditJob = BackgroundJob.Schedule(
      () => AddSecurityAuditWhenRefreshTokenExpiresAsync(user, cToken), nowTime.AddMinutes(lifeTime + inactivityTime));

      _memoryCache.Set(jobToCancelId, securityAuditJob, new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(inactivityTime + lifeTime)));
    }
    catch (Exception ex)
    {
      _logger.LogError("Ошибка метод Hangfire.BackgroundJob - {JwtSecurityTokenName} {ExMessage}", nameof(GetJwtRefreshToken), ex.Message);
    }

    return token;
  }

  /// <summary>
  /// Runs as the scheduled job: it writes a TokenHasExpired security audit entry with the user
  /// name, then clears the user's last action time and blocks their active tokens, and those
  /// clean-up steps run only after the audit write succeeds.
  /// </summary>
  public async Task AddSecurityAuditWhenRefreshTokenExpiresAsync(ZaldeTecUser user, CancellationToken cToken)
  {
    try
    {
      List<ChangedParameterRecord> fields = new() { new() { ParameterName = "UserName", Value = user.UserName! } };

      await _auditService.AddSecurityAuditRecordAsync(
      action: SecurityLoggableAction.TokenHasExpired,
      importanceLevel: ImportanceLevel.Info,
      operationObject: null,
      operationObjectName: null,
      operationObjectAddress: null,
      changedParametersData: fields,
      operationResult: "Success",
      message: "Token has expired",
      user: user,
      cToken: cToken);

      _tokenLifetimeService.DropLastActionTime(user.Id);
      await _userTokenService.BlockActiveTokensAsync(user.Id);
    }
    catch (OperationCanceledException exDB)
    {
      // Cancellation is logged and rethrown so the job ends as cancelled rather than completed;
      // other exceptions propagate without being logged here.
      _logger.LogInformation("The background processing server sent a cancel signal. Information about the background work: {0}", exDB.Message);
      throw;
    }
  }

  /// <summary>
  /// Uses the same key derivation as CreateNewTicketUser and GetUserClaimsFromToken; changing one
  /// without the others makes tokens fail validation.
  /// </summary>
  private SigningCredentials GetSigningCredentials()
  {
    var key = _encryptionSettings.TokenKey;
    return new SigningCredentials(
        new SymmetricSecurityKey(
            Encoding.UTF8.GetBytes(key)
        ),
        SecurityAlgorithms.HmacSha256
    );
  }

  /// <summary>
  /// Takes the configured TokenLifeTime, in minutes, as the access-token lifetime.
  /// </summary>
  public Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ZaldeTecUser user, CancellationToken cancellationToken = default, bool report = false)
  {
    var tokenLifetimeSettings = _settingsService.GetSettingsByGroup<TokenLifetimeSettings>();

    return GetNewAccessAndRefreshTokensAsync(user, tokenLifetimeSettings.TokenLifeTime.GetValue<int>(), cancellationToken, report);
  }

  /// <summary>
  /// The lifetime argument affects only the access token; the refresh token always takes its expiry
  /// from the settings.
  /// </summary>
  public async Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ZaldeTecUser user, int lifetime, CancellationToken cancellationToken = default, bool report = false)
  {
    var accessToken = await GetEncodedJwtSecurityToken(user, lifetime, report);
    var jwt = new JwtSecurityTokenHandler();
    var refreshToken = jwt.WriteToken(await GetJwtRefreshToken(user));
    // Cancellation is checked only after both tokens are built, so a cancelled call still leaves
    // the refresh expiry job scheduled.
    cancellationToken.ThrowIfCancellationRequested();

    return (accessToken, refreshToken);
  }

  public async Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(string userId, CancellationToken cancellationToken = default, bool report = false)
  {
    // The lookup result is passed on with a null-forgiving operator, so an unknown id makes the
    // later user.Id access throw a NullReferenceException.
    var user = await _userManager.FindByIdAsync(userId);

    return await GetNewAccessAndRefreshTokensAsync(user!, cancellationToken, report);
  }

  public async Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(string userId, int lifetime, CancellationToken cancellationToken = default, bool report = false)
  {
    var user = await _userManager.FindByIdAsync(userId);

    return await GetNewAccessAndRefreshTokensAsync(user!, lifetime, cancellationToken, report);
  }

  /// <summary>
  /// Returns only an access token with the Report claim set to true; no refresh token or expiry job
  /// is created.
  /// </summary>
  public async Task<string> GetAccessTokenForReportAsync(string userId, int lifetimeInMinutes)
  {
    var user = await _userManager.FindByIdAsync(userId);

    return await GetEncodedJwtSecurityToken(user!, lifetimeInMinutes, true);
  }

  /// <summary>
  /// Permissions and license are read once and frozen into the claims, as a bit string and a
  /// ToString value, so later changes are not seen until a new token is issued.
  /// </summary>
  private async Task<string> GetEncodedJwtSecurityToken(ZaldeTecUser user, int lifetimeInMinutes, bool report = false)
  {
    var adminPages = await _adminAccessRelationshipsService.GetAccessibleAdminPages(user.Id);
    var encoder = new AdminPermissionsEncoder(adminPages);
    var license = await _licensesService.GetUserLicenseAsync(user.Id);

    var claims = new List<Claim>
        {
            new ("sub", user.Id),
            new (ClaimTypes.Name, user.UserName!),
            new ("isActive", user.IsActive.ToString()),
            new ("licenseType", license.ToString()),
            new ("adminPermissions", encoder.ToBitString()),
            new ("Report", report.ToString().ToLower()),
            new ("Secret", Guid.NewGuid().ToString())
        };

    var nowTime = DateTime.UtcNow;

    var token = new JwtSecurityToken(
        new JwtHeader(GetSigningCredentials()),
        new JwtPayload(issuer: null, audience: null, claims: claims, notBefore: null, expires: nowTime.AddMinutes(lifetimeInMinutes), issuedAt: nowTime));

    return new JwtSecurityTokenHandler().WriteToken(token);
  }

  /// <summary>
  /// ValidateToken throws when the signature or lifetime check fails; otherwise it returns the
  /// principal built from the token's claims, and issuer, audience and actor are not checked.
  /// </summary>
  public ClaimsPrincipal GetUserClaimsFromToken(string jwtToken)
  {
    var key = _encryptionSettings.TokenKey;
    var tokenKey = new SymmetricSecurityKey(
        Encoding.UTF8.GetBytes(key)
    );
    var tokenValidationParameters = new TokenValidationParameters
    {
      LifetimeValidator = (before, expires, token, param) =>
      {
        // Only expiry is checked, against the current UTC time; a token with no exp gives a null
        // expires, the comparison is false, and the token is rejected.
        return expires > DateTime.UtcNow;
      },
      ValidateAudience = false,
      ValidateIssuer = false,
      ValidateActor = false,
      ValidateLifetime = true,
      IssuerSigningKey = tokenKey,
      ValidateIssuerSigningKey = true
    };

    return new JwtSecurityTokenHandler().ValidateToken(jwtToken, tokenValidationParameters, out var validatedToken);
  }

}
