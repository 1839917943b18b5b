/*
 * Chooses Kerberos or Basic authentication for a data-source external service call and logs how
 * the choice was made. GetAuthenticationType first adjusts the process type, then, for an
 * interactive request only, chains four checks. The data source must be ClickHouse with
 * UseKerberos set to true, AD login must be enabled in settings, the request path must map to a
 * supported API method, and the evvivio-auth header must belong to a user with an active Negotiate
 * token. Kerberos needs all four; every other outcome or process type yields Basic.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ISettingsService = ZaldeTec.Core.Interfaces.Services.ISettingsService;

namespace ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;

public class DataSourceExternalServicesAuthenticationTypeExtractor : IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>
{
    private readonly IUsersService _usersService;
    private readonly ISettingsService _settingsService;
    private readonly IUserTokenService _userTokenService;
    private readonly ILogger<DataSourceExternalServicesAuthenticationTypeExtractor> _logger;
    /// <summary>
    /// Supplies the current request, whose path and auth header feed the last two Kerberos checks.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public DataSourceExternalServicesAuthenticationTypeExtractor(
        IUsersService usersService,
        ISettingsService settingsService,
        IUserTokenService userTokenService,
        ILogger<DataSourceExternalServicesAuthenticationTypeExtractor> logger,
        IHttpContextAccessor httpContextAccessor)
    {
        _usersService = usersService;
        _settingsService = settingsService;
        _userTokenService = userTokenService;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// For example, an Ordinary request whose data source is not ClickHouse stops at the first
    /// guard and gets Basic, and the log shows only that one check.
    /// </summary>
    public async Task<ExternalServiceAuthenticationType> GetAuthenticationType(
        DataSourceExternalServicesOptionsDto options,
        CancellationToken cancellationToken)
    {
        // Shared by every check method, each of which appends its own result, so the single log
        // line ends at the check that stopped evaluation.
        var logInformationBuilder = new System.Text.StringBuilder();

        // An interactive request without an HTTP request is treated as Background, because the
        // Kerberos checks read the request path and headers without null checks.
        var processType = options.ProcessType == ProcessType.Ordinary
                          && _httpContextAccessor?.HttpContext?.Request is null
            ? ProcessType.Background
            : options.ProcessType;

        logInformationBuilder.Append($"ExternalServices GetAuthenticationType. ProcessType: {processType}. ");

        // The guards run left to right and stop at the first false one, so the async user lookup
        // runs only after the cheaper checks pass. If any guard fails, an interactive request
        // falls through to the default arm and gets Basic authentication.
        var authType = processType switch
        {
            ProcessType.Ordinary
                when IsContainsDataSourceUsingKerberos(options.DataSource, logInformationBuilder)
                     && IsActiveDirectoryLoginEnableAsync(logInformationBuilder)
                     && IsApiMethodSupportsKerberos(logInformationBuilder)
                     && await IsUserLoggedEvvivioInViaNegotiate(logInformationBuilder, cancellationToken)
                => ExternalServiceAuthenticationType.Kerberos,

            ProcessType.Background or ProcessType.IllegalBackground => ExternalServiceAuthenticationType.Basic,

            _ => ExternalServiceAuthenticationType.Basic
        };

        // One information entry per call, holding the process type and the result of each check
        // that actually ran.
        _logger.LogInformation(logInformationBuilder.ToString());

        return authType;
    }

    /// <summary>
    /// True only for a ClickHouse source that has a parameter named exactly UseKerberos,
    /// case-sensitive, whose value parses as true. Values such as "True" or "true" pass, while "1"
    /// or "yes" fail TryParse and give false.
    /// </summary>
    private bool IsContainsDataSourceUsingKerberos(ZaldeTec.Database.Entities.DataSource dataSource,
        System.Text.StringBuilder logInformationBuilder)
    {
        var isContainsDataSourceUsingKerberos = dataSource.DataSourceType == DataSourceType.Clickhouse
                                                && dataSource.Parameters.Any(
                                                    p => p.Name == "UseKerberos"
                                                         && bool.TryParse(p.Value, out var result)
                                                         && result);

        logInformationBuilder.Append($"IsContainsDirectDataSourceUsingKerberos: {isContainsDataSourceUsingKerberos}. ");

        return isContainsDataSourceUsingKerberos;
    }

    private bool IsActiveDirectoryLoginEnableAsync(System.Text.StringBuilder logInformationBuilder)
    {
        // The EnableAdLogin value from the AD login settings group must convert to true before the
        // path and token checks run.
        var settings = _settingsService.GetSettingsByGroup<ZaldeTec.Core.SerializationTypes.AdLoginSettings>();
        var isEnabled = settings.EnableAdLogin.GetValue<bool>();

        logInformationBuilder.Append($"IsActiveDirectoryLoginEnable: {isEnabled}. ");

        return isEnabled;
    }

    private bool IsApiMethodSupportsKerberos(System.Text.StringBuilder logInformationBuilder)
    {
        var isKerberosApiMethodSupports = false;

        // The implicit PathString conversion gives the raw request path, which DefineMethod then
        // maps to an ApiMethod.
        string path = _httpContextAccessor.HttpContext.Request.Path;

        logInformationBuilder.Append($"Path: {path}. ");

        var operationResultDefineMethod = ApiMethodsMethodHelper.DefineMethod(path);

        logInformationBuilder.Append($"OperationResultDefineMethod: {operationResultDefineMethod.Status}. ");

        // A path counts as supported only when it resolves to a defined ApiMethod. An Ok status
        // that returns UnSupported still leaves this false.
        if (operationResultDefineMethod.Status == Core.Operations.StatusOperation.Success
            && operationResultDefineMethod.Result != ApiMethod.UnSupported)
        {
            logInformationBuilder.Append($"ApiMethod: {operationResultDefineMethod.Result}. ");

            isKerberosApiMethodSupports = true;
        }

        return isKerberosApiMethodSupports;
    }

    private async Task<bool> IsUserLoggedEvvivioInViaNegotiate(
        System.Text.StringBuilder logInformationBuilder,
        CancellationToken cToken)
    {
        var isUserNegotiateToken = false;

        // The key is lowered before comparing, so any header casing matches. With no match,
        // FirstOrDefault returns a default pair whose value converts to null, which the check
        // below treats as a missing token.
        string evvivioToken = _httpContextAccessor.HttpContext.Request.Headers.FirstOrDefault(h => h.Key.ToLower() == "evvivio-auth")
            .Value;

        if (!string.IsNullOrEmpty(evvivioToken))
        {
            // The user id resolved from the token is the one checked for active Negotiate tokens
            // below.
            var userId = await _usersService.GetCurrentUserIdAsync(evvivioToken, cToken);

            logInformationBuilder.Append($"UserId: {userId}. ");

            // The user counts as a Negotiate login only while an active Negotiate token
            // exists for them.
            isUserNegotiateToken =
                await _userTokenService.HasActiveTokensAsync(userId, AuthenticationType.Negotiate, cToken);
        }
        else
        {
            logInformationBuilder.Append("Token is null or empty. ");
        }

        logInformationBuilder.Append($"User is Negotiate Login: {isUserNegotiateToken}. ");

        return isUserNegotiateToken;
    }
}
