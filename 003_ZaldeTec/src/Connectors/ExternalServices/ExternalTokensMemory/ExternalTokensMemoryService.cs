/*
 * Turns a Kerberos token from the current HTTP request into a credential for an external service,
 * cached per user and service. GetDelegatedTGSAsync first seeds an empty TemporaryTokenKeeper in
 * the "KerberosTickets" cache and throws TokenMissingException with a Redirect action while no
 * token is stored. SaveTGSAsync then fills that keeper from the request's Negotiate Authorization
 * header. For data sources, the stored token is validated with the API's keytab and krb5 config,
 * and a delegated ticket is requested for the SPN of the data source that the current API call
 * targets. That data source is found by matching the request path to an ApiMethod and reading an
 * ID from the query string, route values or JSON body.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;


using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.ViewModels.Variable;
using ZaldeTec.ViewModels.Formula;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.QueryLogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Polly;

using KrbConfig = Kerberos.NET.Configuration.Krb5Config;

namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

/// <summary>
/// Represents the External Tokens Memory Service.
/// </summary>
public sealed class ExternalTokensMemoryService : IExternalTokensMemoryService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Holds one TemporaryTokenKeeper per memory key; SaveTGSAsync and GetDelegatedTGSAsync both
    /// read and write keepers here.
    /// </summary>
    private readonly ICacheService _cache;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<TokenMemoryKey> _localizer;
    private readonly ILogger<ExternalTokensMemoryService> _logger;
    private readonly ZaldeTecDatabaseContext _dbContext;
    /// <summary>
    /// Snapshot of the Kerberos options taken once in the constructor; supplies the cache lifetime,
    /// API SPN, keytab path and krb5 config path.
    /// </summary>
    private readonly KerberosSettings _kerberosSettings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IDwhService _dwhService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExternalTokensMemoryService"/> class.
    /// </summary>
    /// <param name="httpContextAccessor">The HTTP context accessor.</param>
    /// <param name="cacheProvider">The cache provider.</param>
    /// <param name="usersService">The external users service.</param>
    /// <param name="localizer">The string localizer.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="dbContext">The database context.</param>
    /// <param name="kerberosSettings">The kerberos settings</param>
    /// <param name="loggerFactory">The logger factory</param>
    /// <param name="traceEventsLogger">The trace events logger</param>
    /// <param name="dwhService">The DWH service</param>
    public ExternalTokensMemoryService(IHttpContextAccessor httpContextAccessor,
        ICacheProvider cacheProvider,
        IUsersService usersService,
        IStringLocalizer<TokenMemoryKey> localizer,
        ILogger<ExternalTokensMemoryService> logger,
        ZaldeTecDatabaseContext dbContext,
        IOptions<KerberosSettings> kerberosSettings,
        ILoggerFactory loggerFactory,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IDwhService dwhService)
    {
        _httpContextAccessor = httpContextAccessor;
        _cache = cacheProvider.GetCache("KerberosTickets"); // Cache for keeping TGS tickets
        _usersService = usersService;
        _localizer = localizer;
        _logger = logger;
        _dbContext = dbContext;
        _kerberosSettings = kerberosSettings.Value;
        _loggerFactory = loggerFactory;
        _traceEventsLogger = traceEventsLogger;
        _dwhService = dwhService;
    }

    #region Generate token keeper memory key

    /// <summary>
    /// Generates a memory key for the token keeper based on the current user ID.
    /// </summary>
    /// <param name="externalService">The external service type.</param>
    /// <returns>A task representing the asynchronous operation and the resulting memory key.</returns>
    public async Task<TokenMemoryKey> GenerateTokenMemoryKey(ExternalService externalService)
    {
        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        // The key pairs the service with the current user's ID, so each user has a separate keeper
        // for each external service.
        return new TokenMemoryKey(externalService, currentUserId);
    }

    #endregion

    #region Save TGS ticket in token keeper

    /// <summary>
    /// Saves the TGS token in temporary token keeper cache.
    /// </summary>
    /// <param name="memoryKey">The memory key of the token keeper.</param>
    /// <exception cref="TokenAddedException">Thrown when the TGS cannot be added to the token keeper.</exception>
    public async Task SaveTGSAsync(string memoryKey)
    {
        // The keeper must already exist, which normally means GetDelegatedTGSAsync seeded it with
        // GetOrSetAsync under the same key; if it is absent or expired, the call fails with
        // TokenAddedException instead of creating one.
        var cacheValue = await _cache.TryGetAsync<TemporaryTokenKeeper>(memoryKey);

        if (!cacheValue.HasValue)
        {
            _logger.LogError($"Token keeper is not exist in cache by memory key: {memoryKey}");
            throw new TokenAddedException();
        }

        var tokenKeeper = cacheValue.Value;

        if (_httpContextAccessor.HttpContext is null)
        {
            _logger.LogError("HttpContext not contains");
            throw new TokenAddedException();
        }

        // The whole Authorization header is read as one string; several header values would be
        // joined by StringValues.ToString.
        var authHeader = _httpContextAccessor.HttpContext.Request.Headers.Authorization.ToString();

        // An empty header produces TokenMissingException with the Unauthorize action, not the
        // Redirect action used when the cache has no token, so the caller can tell the two
        // situations apart.
        if (string.IsNullOrEmpty(authHeader))
        {
            _logger.LogTrace("Empty auth-header. Start unauthorize script.");
            throw new TokenMissingException(memoryKey, ActionReceiveToken.Unauthorize, AuthenticationScheme.Negotiate);
        }

        string negotiateScheme = nameof(AuthenticationScheme.Negotiate);
        if (!authHeader.Contains(negotiateScheme))
        {
            _logger.LogError($"Auth-header not contains needed scheme. Needed scheme: {negotiateScheme}.");
            throw new TokenAddedException();
        }

        // Keeps everything after the scheme name and one separator character. For example,
        // "Negotiate YII..." has a 9-character scheme, so slicing from index 10 yields "YII...".
        tokenKeeper.TGS = authHeader[(negotiateScheme.Length + 1)..];
        _logger.LogTrace("TGS added in keeper.");
    }
    #endregion

    #region Get TGS ticket delegated on external service

    /// <summary>
    /// Gets the delegated TGS token by memory key.
    /// </summary>
    /// <param name="memoryKeyToken">The memory key token.</param>
    /// <returns>The task result contains the delegated TGS token.</returns>
    /// <exception cref="TokenMissingException">Thrown when the TGS is missing.</exception>
    /// <exception cref="UnknownExternalServiceException">Thrown when the external service is unknown.</exception>
    public async Task<string> GetDelegatedTGSAsync(TokenMemoryKey memoryKeyToken)
    {
        var key = memoryKeyToken.GetKey();
        // If no keeper exists, an empty one is stored with a lifetime of CacheDurationInMinutes.
        // The first call for a user therefore always ends in the Redirect exception below, and the
        // keeper is left in place for SaveTGSAsync to fill.
        var tokenKeeper = await _cache.GetOrSetAsync(key, new TemporaryTokenKeeper(), TimeSpan.FromMinutes(_kerberosSettings.CacheDurationInMinutes));

        if (tokenKeeper.TGS is not null)
        {
            _logger.LogTrace("TGS found in cache.");

            // Any ExternalService value other than GeoServer and DataSource ends in
            // UnknownExternalServiceException, even when a token is cached.
            switch (memoryKeyToken.ExternalService)
            {
                case ExternalService.GeoServer:
                    // It is not necessary to delegate for the geoserver, it is possible to authenticate by simple auth ticket.
                    return tokenKeeper.TGS;
                case ExternalService.DataSource:
                    // The SPN comes from the data source resolved from the current request, so
                    // this branch needs a live HttpContext whose path maps to a supported
                    // ApiMethod.
                    var spn = await GetSpnAsync(); // SPN for data source
                    return await RequestTGSFromKDCAsync(tokenKeeper.TGS, spn, key);
                default:
                    throw new UnknownExternalServiceException($"Not found external service: {memoryKeyToken.ExternalService}");
            }
        }
        else
        {
            _logger.LogTrace("TGS not found in cache. Start redirect script.");
            // The exception carries the cache key, so the redirect flow can reach the same keeper
            // when SaveTGSAsync runs.
            throw new TokenMissingException(key, ActionReceiveToken.Redirect, AuthenticationScheme.Negotiate);
        }
    }

    /// <summary>
    /// Validates the cached client ticket against the API's own service key, then uses the
    /// resulting identity to get a ticket for the target SPN. It returns the new ticket as base64
    /// and converts failures into localized domain exceptions.
    /// </summary>
    private async Task<string> RequestTGSFromKDCAsync(string ticket, string spn, string key)
    {
        var apiSPN = _kerberosSettings.ApiSPN;
        var keyTabPath = _kerberosSettings.KeyTabPath;
        var krb5ConfigPath = _kerberosSettings.KRB5ConfigPath;

        // All three settings are checked before any file is read. The first one missing decides
        // which exception is thrown.
        if (string.IsNullOrEmpty(apiSPN))
        {
            _logger.LogError("ApiSPN is not set in Kerberos configuration.");
            throw new ApiSPNException(_localizer["ApiSPNIsNotSet"]);
        }

        if (string.IsNullOrEmpty(keyTabPath))
        {
            _logger.LogError("KeyTabPath is not set in Kerberos configuration.");
            throw new KeyTabPathException(_localizer["KeyTabPathIsNotSet"]);
        }

        if (string.IsNullOrEmpty(krb5ConfigPath))
        {
            _logger.LogError("KRB5ConfigPath is not set in Kerberos configuration.");
            throw new KRB5ConfigPathException(_localizer["KRB5ConfigPathIsNotSet"]);
        }

        // The scope may be null, hence the null-conditional calls. The finally block disposes it
        // on every exit path, including the exceptions thrown below.
        var tScope = _traceEventsLogger.DeriveTraceEventsLogScope("Requesting TGS from KDC");

        try
        {
            // Exceptions from reading the keytab or config are not caught by the inner catch
            // blocks. They leave this method as the KeyTabPathException or KRB5ConfigPathException
            // those helpers throw.
            var keytab = await GetKeyTabAsync(keyTabPath);
            var krb5Config = await GetKrb5ConfigAsync(krb5ConfigPath);

            ClaimsIdentity identity;
            try
            {
                // A new authenticator is built on every call from the freshly read keytab and
                // config. Nothing is cached between requests.
                var authenticator = new KerberosAuthenticator(apiSPN, keytab, krb5Config, _loggerFactory);
                // The KerberosValidationException catch must come before the general catch;
                // otherwise a ticket that fails validation would be reported as an ApiSPN failure
                // instead of triggering a fresh token exchange.
                identity = await authenticator.Authenticate(ticket);
            }
            catch (KerberosValidationException e)
            {
                // The TGS is expired
                _logger.LogTrace(e, "TGS is expired. Start redirect script.");

                // renew cache in token-keeper
                await _cache.RemoveAsync(key);
                // Swapping in an empty keeper drops the cached token while keeping the key alive,
                // so the next GetDelegatedTGSAsync call sees a null token, and SaveTGSAsync finds
                // a keeper to fill after the redirect.
                await _cache.SetAsync(key, new TemporaryTokenKeeper(), TimeSpan.FromMinutes(_kerberosSettings.CacheDurationInMinutes));

                throw new TokenMissingException(key, ActionReceiveToken.Redirect, AuthenticationScheme.Negotiate);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Kerberos authentication failed: {e.Message}");
                throw new ApiSPNException(_localizer["KerberosAuthFailed", e.Message], e);
            }

            try
            {
                // A failed cast, if the identity is not a KerberosIdentity, is caught by the
                // general catch below and reported as DelegatedTGSException.
                var kerberosIdentity = (KerberosIdentity)identity;
                const int delayMultiplierMs = 500;

                // Only connection resets, as selected by
                // IsConnectionResetKerberosTransportException, are retried. With retryCount 2
                // there are at most three attempts, with waits of 500 ms and then 1000 ms. Any
                // other exception, or a third reset, goes straight to the catch blocks.
                var retryPolicy = Policy
                    .Handle<Exception>(IsConnectionResetKerberosTransportException)
                    .RetryAsync(
                        retryCount: 2,
                        onRetryAsync: async (exception, retryCount, _) =>
                        {
                            // Linear backoff keeps latency predictable while absorbing transient KDC resets.
                            var delayMs = retryCount * delayMultiplierMs;
                            // Structured logging placeholders keep the SPN, attempt number and
                            // delay as separate log properties.
                            _logger.LogWarning(
                                exception,
                                "Transient error while requesting delegated TGS for SPN \"{Spn}\". Retry attempt {RetryAttempt} after {DelayMs}ms.",
                                spn,
                                retryCount,
                                delayMs);

                            // The delay runs inside onRetryAsync, so the next attempt starts only
                            // after it finishes.
                            await Task.Delay(delayMs);
                        });

                // Requesting the ticket for the specified service for delegation.
                var sessionContext = await retryPolicy.ExecuteAsync(() => kerberosIdentity.GetDelegatedServiceTicket(spn));

                // The AP-REQ is wrapped in a GSS-API token and then base64-encoded, giving a
                // string of the same kind as the one SaveTGSAsync stored from the header.
                var delegatedTgs = Convert.ToBase64String(sessionContext.ApReq.EncodeGssApi().ToArray());
                tScope?.Log("Delegated TGS requested successfully.");
                return delegatedTgs;
            }
            catch (KerberosProtocolException e)
            {
                // Two KDC error codes get their own localized messages. Every other protocol error
                // keeps the KDC message in a generic DelegatedTGSException.
                switch (e.Error.ErrorCode)
                {
                    case Kerberos.NET.Entities.KerberosErrorCode.KDC_ERR_BADOPTION:
                        _logger.LogError(e, "Delegation is not configured properly.");
                        throw new DelegatedTGSException(_localizer["DelegationNotConfigured"], e);

                    case Kerberos.NET.Entities.KerberosErrorCode.KDC_ERR_PREAUTH_FAILED:
                        _logger.LogError(e, "Pre-authentication failed: check ApiSPN in config.");
                        throw new DelegatedTGSException(_localizer["InvalidApiSPN"], e);

                    default:
                        _logger.LogError(e, $"Failed to request delegated TGS: {e.Message}");
                        throw new DelegatedTGSException(_localizer["DelegatedTGSCantRequested", e.Message], e);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unexpected error during requesting delegated TGS: {e.Message}");
                throw new DelegatedTGSException(_localizer["RequestingDelegatedTGSFailed", e.Message], e);
            }
        }
        finally
        {
            tScope?.Dispose();
        }
    }

    /// <summary>
    /// Accepts a reset reported directly as a SocketException, or one wrapped as the InnerException
    /// of an IOException. For example, an IOException whose inner SocketException has the
    /// ConnectionReset code returns true; a SocketException with a TimedOut code returns false.
    /// </summary>
    private static bool IsConnectionResetKerberosTransportException(Exception exception)
    {
        if (exception is SocketException directSocketException &&
            directSocketException.SocketErrorCode == SocketError.ConnectionReset)
        {
            return true;
        }

        if (exception is IOException && exception.InnerException is SocketException innerSocketException &&
            innerSocketException.SocketErrorCode == SocketError.ConnectionReset)
        {
            return true;
        }

        return false;
    }

    private async Task<KeyTable> GetKeyTabAsync(string keyTabPath)
    {
        try
        {
            // The whole keytab file is read into memory and parsed by KeyTable. A malformed file
            // surfaces as InvalidDataException.
            var keyTabBytes = await File.ReadAllBytesAsync(keyTabPath);
            return new KeyTable(keyTabBytes);
        }
        catch (DirectoryNotFoundException)
        {
            _logger.LogError("KeyTab file is not found. Update Kerberos configuration.");
            throw new KeyTabPathException(_localizer["KeyTabFileIsNotFound"]);
        }
        catch (InvalidDataException e)
        {
            _logger.LogError(e, "The KeyTab file could not be read. Check the file for correctness.");
            throw new KeyTabPathException(_localizer["KeyTabFileIsNotRead"], e);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw new KeyTabPathException(e.Message, e);
        }
    }

    private async Task<KrbConfig> GetKrb5ConfigAsync(string krb5ConfigPath)
    {
        try
        {
            // The config text is read in full and parsed with Krb5Config.Parse. Parse errors reach
            // the general catch and become KRB5ConfigPathException carrying the parser's message.
            var krb5ConfigText = await File.ReadAllTextAsync(krb5ConfigPath);
            return KrbConfig.Parse(krb5ConfigText);
        }
        catch (DirectoryNotFoundException)
        {
            _logger.LogError("KRB5Config file is not found. Update Kerberos configuration.");
            throw new KRB5ConfigPathException(_localizer["KRB5ConfigFileIsNotFound"]);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw new KRB5ConfigPathException(e.Message, e);
        }
    }

    private async Task<string> GetSpnAsync()
    {
        var dataSourceId = await GetDataSourceIdFromApiAsync();
        // Looks for the data source parameter named exactly "SPN". If there is none, or its value
        // is empty, DataSourceSPNException is thrown.
        var parameter = await _dbContext.DataSourceParameters.FirstOrDefaultAsync(p => p.DataSourceId == dataSourceId && p.Name == "SPN");

        if (String.IsNullOrEmpty(parameter?.Value))
        {
            _logger.LogError("SPN is not set in DataSource parameters.");
            throw new DataSourceSPNException(_localizer["DataSourceSPNIsNotSet"]);
        }

        return parameter.Value;
    }

    #endregion

    #region Data source ID from API request

    /// <summary>
    /// Gets the data source ID from the API.
    /// </summary>
    /// <returns>The task result contains data source ID</returns>
    public Task<int> GetDataSourceIdFromApiAsync()
    {
        // The ApiMethod comes from the request path. If it cannot be determined, DefineMethod
        // falls back to UnSupported, which throws below.
        var method = DefineMethod();

        try
        {
            // Each arm returns a task without awaiting it. The catch below therefore logs only
            // exceptions thrown before a task exists: the UnSupported and default arms, and the
            // parameter checks in the handlers that are not async. Failures inside async handlers
            // surface when the caller awaits the task.
            return method switch
            {
                ApiMethod.GetDataConfigsQueryResult => GetDataSourceIdForGetDataConfigsQueryResultAsync(),
                ApiMethod.GetFilterOptions => GetDataSourceIdForGetFilterOptionsAsync(),
                ApiMethod.GetModelTablePreview => GetDataSourceIdForGetModelTablePreviewAsync(),
                ApiMethod.GetJoinablePreview => GetDataSourceIdForGetJoinablePreviewAsync(),
                ApiMethod.GetDataSetSchemas => GetDataSourceIdForGetDataSetSchemasAsync(),
                ApiMethod.GetDataSourceSchemas or ApiMethod.GetDataSourceTables => GetDataSourceIdFromRouteAsync(),
                ApiMethod.GetDwhDataSourceTables => GetDwhSourceIdAsync(),
                ApiMethod.CheckTransformations => GetDataSourceIdForGetCheckTransformationsAsync(),
                ApiMethod.PostModelRelationship => GetDataSourceIdForPostModelRelationshipAsync(),
                ApiMethod.PutModelRelationship => GetDataSourceIdForPutModelRelationshipAsync(),
                ApiMethod.GetModelRelationshipCompatibility => GetDataSourceIdForGetModelRelationshipCompatibilityAsync(),
                ApiMethod.GetModelInvalidRelationships => GetDataSourceIdForGetModelInvalidRelationshipsAsync(),
                ApiMethod.GetModelInfo => GetDataSourceIdForGetModelInfoAsync(),
                ApiMethod.PostCalendar => GetDataSourceIdForPostCalendarAsync(),
                ApiMethod.PutCalendar => GetDataSourceIdForPutCalendarAsync(),
                ApiMethod.GetFilterOptionsEtl => GetDataSourceIdForGetFilterOptionsEtlAsync(),
                ApiMethod.PostExport => GetDataSourceIdForPostExportAsync(),
                ApiMethod.PostVariable => GetDataSourceIdForPostVariableAsync(),
                ApiMethod.PutVariable => GetDataSourceIdForPutVariableAsync(),
                ApiMethod.PostFormula => GetDataSourceIdForPostFormulaAsync(),
                ApiMethod.PutFormula => GetDataSourceIdForPutFormulaAsync(),
                ApiMethod.GetDataSetMetaData => GetDataSourceIdForGetDataSetMetaDataAsync(),
                ApiMethod.GetApplicationDataSetsMetaData => GetDataSourceIdForGetApplicationDataSetsMetaDataAsync(),
                ApiMethod.UnSupported => throw new InvalidOperationException("API method is not supported for Kerberos authentication"),
                _ => throw new NotImplementedException($"API method {method} handler not implemented")
            };
        }
        catch
        {
            // The method name is logged at Information level, and the bare throw keeps the
            // original exception and stack trace.
            _logger.LogInformation("An error occurred while reading parameters from a request to generate a key in the ticket cache. Most likely, the contract between the client and the API was changed. Method: {0}.", method);
            throw;
        }
    }

    private ApiMethod DefineMethod()
    {
        // Starting from UnSupported means an exception inside the helper leads to the UnSupported
        // arm rather than an uninitialized value.
        var method = ApiMethod.UnSupported;

        try
        {
            var definingOperationMethod = ApiMethodsMethodHelper.DefineMethod(_httpContextAccessor.HttpContext?.Request.Path.ToString());
            if (definingOperationMethod.Status != StatusOperation.Success)
            {
                if (definingOperationMethod.Exception != null)
                {
                    _logger.LogError(definingOperationMethod.Exception.Message);
                }
                else
                {
                    _logger.LogError(definingOperationMethod.Status.ToString(), "There were difficulties in determining the method.");
                }
            }

            // The helper's Result is used even when its status is not Success; the failure is only
            // logged.
            method = definingOperationMethod.Result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "There were difficulties in determining the method.");
        }

        return method;
    }

    /// <summary>
    /// Gets the DWH source ID.
    /// </summary>
    /// <returns>The task result contains the DWH source ID.</returns>
    private async Task<int> GetDwhSourceIdAsync() =>
        (await _dbContext.DataSources.FirstOrDefaultAsync(p => p.Category == DataSourceCategory.DWH)).Id;

    /// <summary>
    /// Reads and deserializes the JSON body while leaving it readable for later consumers. It
    /// requires a current HttpContext.
    /// </summary>
    private async Task<T> DeserializeRequestBodyAsync<T>()
    {
        var request = _httpContextAccessor.HttpContext.Request;

        // EnableBuffering makes the body seekable, so the position can be rewound before reading
        // and again afterwards. Without this, model binding would later find an already consumed
        // stream.
        request.EnableBuffering();
        request.Body.Position = 0;

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true // For case-independent (t/T)
        };

        // The final true leaves the request body open when the reader is disposed. The -1 buffer
        // size selects the default size.
        using var reader = new StreamReader(request.Body, Encoding.UTF8, false, -1, true);
        var json = await reader.ReadToEndAsync();
        request.Body.Position = 0;

        // A JSON "null" body deserializes to null, which the callers' body?. checks turn into an
        // unknown-parameter error. An empty body makes JsonSerializer throw JsonException.
        return JsonSerializer.Deserialize<T>(json, options);
    }

    private async Task<int> GetDataSourceIdForGetDataConfigsQueryResultAsync()
    {
        var body = await DeserializeRequestBodyAsync<DashboardItemInputViewModelOld>();
        if (body?.DashboardId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.DashboardId));

        // Looks up the dashboard by the ID from the body with related data loaded; its Application
        // decides the data source.
        var dashboard = _dbContext.Dashboards
            .Include(u => u.Application)
            .ThenInclude(u => u.ApplicationDataSets)
            .ThenInclude(u => u.DataSet)
            .FirstOrDefault(x => x.Id == body.DashboardId);

        if (dashboard is null) throw BuildResourceGettingErrorException(nameof(Dashboard));

        return await GetDataSourceIdFromApplicationAsync(dashboard.Application);
    }

    private async Task<int> GetDataSourceIdForGetFilterOptionsAsync()
    {
        var body = await DeserializeRequestBodyAsync<FilterOptionsInputPaginator>();
        if (body?.FilterOptionsInput?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.FilterOptionsInput.ApplicationId));

        // A missing application yields null here. GetDataSourceIdFromApplicationAsync then throws
        // the resource error for it.
        return await GetDataSourceIdFromApplicationAsync(await _dbContext.Applications.FirstOrDefaultAsync(x => x.Id == body.FilterOptionsInput.ApplicationId));
    }

    private async Task<int> GetDataSourceIdForGetModelTablePreviewAsync()
    {
        // This handler reads the snake_case query key "dataset_id", while several others read
        // camelCase route values. Each handler must match its own endpoint's contract.
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("dataset_id", out StringValues datasetIdString) != true)
            throw BuildUnknownParameterFromRequestException("dataset_id");

        if (!int.TryParse(datasetIdString.ToString(), out var datasetId))
            throw BuildParseParameterFailedException("dataset_id", "int");

        var dataset = await _dbContext.EtlTables.FirstOrDefaultAsync(p => p.Id == datasetId);
        // Arm order matters: non-direct data sets and section access tables must be matched before
        // the general DataSet arm, or they would return their own DataSourceId instead of the DWH
        // source. A null result or any other EtlTable subtype falls to the error arm.
        return dataset switch
        {
            DataSet { IsDirect: false } or SectionAccessTable => await GetDwhSourceIdAsync(),
            DataSet ds => ds.DataSourceId,
            _ => throw BuildResourceGettingErrorException(nameof(EtlTable)),
        };
    }

    private async Task<int> GetDataSourceIdForGetJoinablePreviewAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("dataSetId", out var dataSetIdString) != true)
            throw BuildUnknownParameterFromRequestException("dataSetId");

        // Route values are objects and may be null, so they are null-checked before ToString and
        // int parsing.
        if (dataSetIdString == null || !int.TryParse(dataSetIdString.ToString(), out var dataSetId))
            throw BuildParseParameterFailedException("dataSetId", "int");

        var dataSet = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == dataSetId);
        if (dataSet == null) throw BuildResourceGettingErrorException(nameof(DataSet));

        // Non-direct data sets resolve to the DWH source; direct ones use their own data source.
        return !dataSet.IsDirect
            ? await GetDwhSourceIdAsync()
            : dataSet.DataSourceId;
    }

    private async Task<int> GetDataSourceIdForGetDataSetSchemasAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("datasource_id", out var dataSourceIdString) != true)
            throw BuildUnknownParameterFromRequestException("datasource_id");

        if (!int.TryParse(dataSourceIdString.ToString(), out var dataSourceId))
            throw BuildParseParameterFailedException("datasource_id", "int");

        var dataSource = await _dbContext.DataSources.Include(p => p.DataSets).FirstOrDefaultAsync(x => x.Id == dataSourceId);

        if (dataSource == null) throw BuildResourceGettingErrorException(nameof(DataSource));

        // One non-direct data set is enough to switch to the DWH. For example, a source with one
        // direct and one non-direct data set resolves to the DWH source's ID, not its own.
        return dataSource.DataSets.Exists(p => p.IsDirect == false)
            ? await GetDwhSourceIdAsync()
            : dataSource.Id;
    }

    private async Task<int> GetDataSourceIdFromRouteAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("datasourceId", out var dataSourceIdString) != true)
            throw BuildUnknownParameterFromRequestException("datasourceId");

        if (dataSourceIdString == null || !int.TryParse(dataSourceIdString.ToString(), out var dataSourceId))
            throw BuildParseParameterFailedException("datasourceId", "int");

        // Checks only that the ID exists; the route value itself is returned, with no DWH
        // substitution.
        var dataSource = await _dbContext.DataSources.AnyAsync(x => x.Id == dataSourceId);

        if (!dataSource) throw BuildResourceGettingErrorException(nameof(DataSource));

        return dataSourceId;
    }

    private async Task<int> GetDataSourceIdForGetCheckTransformationsAsync()
    {
        var body = await DeserializeRequestBodyAsync<TransformationCheckViewModel>();
        if (body?.DataSourceId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.DataSourceId));

        var dataSource = await _dbContext.DataSources
            .Include(p => p.DataSets)
            .FirstOrDefaultAsync(x => x.Id == body.DataSourceId);

        if (dataSource is null) throw BuildResourceGettingErrorException(nameof(DataSource));

        // Same rule as for data set schemas: any non-direct data set on the source selects the DWH
        // source.
        return dataSource.DataSets.Exists(p => p.IsDirect == false)
            ? await GetDwhSourceIdAsync()
            : dataSource.Id;
    }

    private async Task<int> GetDataSourceIdForPostModelRelationshipAsync()
    {
        var body = await DeserializeRequestBodyAsync<RelationshipViewModel>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        // Relationship ApplicationId values are GUIDs matched against the application's ExternalId
        // in GetDataSourceIdFromApplicationIdAsync.
        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutModelRelationshipAsync()
    {
        var body = await DeserializeRequestBodyAsync<RelationshipViewModel>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForGetModelRelationshipCompatibilityAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("relationship_id", out var relationshipIdString) != true)
            throw BuildUnknownParameterFromRequestException("relationship_id");

        // StringValues converts implicitly to string here, so several "relationship_id" values
        // would be joined and fail to parse.
        if (!int.TryParse(relationshipIdString, out var relationshipId))
            throw BuildParseParameterFailedException("relationship_id", "int");

        // The relationship's Application, loaded with its data sets, is passed on to resolve the
        // data source.
        var relationship = await _dbContext.ModelRelationshipsBase
            .Include(x => x.Application)
            .ThenInclude(p => p.ApplicationDataSets)
            .ThenInclude(p => p.DataSet)
            .FirstOrDefaultAsync(x => x.Id == relationshipId);

        if (relationship == null) throw BuildResourceGettingErrorException(nameof(ModelRelationshipBase));

        return await GetDataSourceIdFromApplicationAsync(relationship.Application);
    }

    private Task<int> GetDataSourceIdForGetModelInvalidRelationshipsAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var applicationIdString) != true)
            throw BuildUnknownParameterFromRequestException("id");

        // Here the "id" route value is an application GUID, not an integer ID.
        if (applicationIdString == null || !Guid.TryParse(applicationIdString.ToString(), out var applicationId))
            throw BuildParseParameterFailedException("id", nameof(Guid));

        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    private Task<int> GetDataSourceIdForGetModelInfoAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var applicationIdString) != true)
            throw BuildUnknownParameterFromRequestException("id");

        // Same route contract as GetModelInvalidRelationships: "id" is parsed as the application
        // GUID.
        if (applicationIdString == null || !Guid.TryParse(applicationIdString.ToString(), out var applicationId))
            throw BuildParseParameterFailedException("id", nameof(Guid));

        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    private async Task<int> GetDataSourceIdForPostCalendarAsync()
    {
        var body = await DeserializeRequestBodyAsync<CalendarViewModel>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutCalendarAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var calendarIdString) != true)
            throw BuildUnknownParameterFromRequestException("id");

        if (calendarIdString == null || !int.TryParse(calendarIdString.ToString(), out var calendarId))
            throw BuildParseParameterFailedException("id", "int");

        // The calendar's route ID is looked up among DataSets, and the direct or non-direct rule
        // below picks the source.
        var calendar = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == calendarId);
        if (calendar == null) throw BuildResourceGettingErrorException(nameof(DataSet));

        return !calendar.IsDirect
            ? await GetDwhSourceIdAsync()
            : calendar.DataSourceId;
    }

    private async Task<int> GetDataSourceIdForGetFilterOptionsEtlAsync()
    {
        var body = await DeserializeRequestBodyAsync<FilterOptionsEtlPaginator>();
        // The data set ID comes from the nested FilterOptionsEtlInput object; a missing wrapper or
        // ID both give the same unknown-parameter error.
        if (body?.FilterOptionsEtlInput?.DataSetId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.FilterOptionsEtlInput.DataSetId));

        var dataSet = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == body.FilterOptionsEtlInput.DataSetId);
        if (dataSet == null) throw BuildResourceGettingErrorException(nameof(DataSet));

        return !dataSet.IsDirect
            ? await GetDwhSourceIdAsync()
            : dataSet.DataSourceId;
    }

    private async Task<int> GetDataSourceIdForPostExportAsync()
    {
        var body = await DeserializeRequestBodyAsync<ExportDataConfigViewModelOld>();
        if (body?.DashboardId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.DashboardId));

        // Same dashboard-to-application lookup as GetDataConfigsQueryResult, read from the export
        // request body.
        var dashboard = _dbContext.Dashboards
            .Include(u => u.Application)
            .ThenInclude(u => u.ApplicationDataSets)
            .ThenInclude(u => u.DataSet)
            .FirstOrDefault(x => x.Id == body.DashboardId);

        if (dashboard is null) throw BuildResourceGettingErrorException(nameof(Dashboard));

        return await GetDataSourceIdFromApplicationAsync(dashboard.Application);
    }

    private async Task<int> GetDataSourceIdForPostVariableAsync()
    {
        var body = await DeserializeRequestBodyAsync<VariableRequest>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutVariableAsync()
    {
        var body = await DeserializeRequestBodyAsync<VariableRequest>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPostFormulaAsync()
    {
        var body = await DeserializeRequestBodyAsync<FormulaViewModel>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutFormulaAsync()
    {
        var body = await DeserializeRequestBodyAsync<FormulaViewModel>();
        if (body?.ApplicationId == null) throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForGetDataSetMetaDataAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("datasetId", out var datasetIdString) != true)
            throw BuildUnknownParameterFromRequestException("datasetId");

        if (datasetIdString == null || !int.TryParse(datasetIdString.ToString(), out var datasetId))
            throw BuildParseParameterFailedException("datasetId", "int");

        var dataset = await _dbContext.EtlTables.FirstOrDefaultAsync(x => x.Id == datasetId);

        // Same arm order and rules as GetModelTablePreview, here with the data set ID taken from
        // the "datasetId" route value.
        return dataset switch
        {
            DataSet { IsDirect: false } or SectionAccessTable => await GetDwhSourceIdAsync(),
            DataSet ds => ds.DataSourceId,
            _ => throw BuildResourceGettingErrorException(nameof(EtlTable)),
        };
    }

    private Task<int> GetDataSourceIdForGetApplicationDataSetsMetaDataAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("applicationId", out var applicationIdString) != true)
            throw BuildUnknownParameterFromRequestException("applicationId");

        // The "applicationId" query value must parse as a GUID, which is then matched against the
        // application's ExternalId.
        if (!Guid.TryParse(applicationIdString.ToString(), out var applicationId))
            throw BuildParseParameterFailedException("applicationId", nameof(Guid));

        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    private async Task<int> GetDataSourceIdFromApplicationIdAsync(Guid applicationId)
    {
        // The application is matched by its ExternalId GUID, but its internal Id is what the data
        // source helper receives.
        var application = await _dbContext.Applications
            .Include(p => p.ApplicationDataSets)
            .ThenInclude(p => p.DataSet)
            .FirstOrDefaultAsync(x => x.ExternalId == applicationId);

        return await GetDataSourceIdFromApplicationAsync(application);
    }

    private async Task<int> GetDataSourceIdFromApplicationAsync(Application app)
    {
        // This null check covers every caller, so lookups that return no application end here with
        // the same resource error.
        if (app is null) throw BuildResourceGettingErrorException(nameof(Application));

        var dataSource = await DataSourceHelper.GetDataSourceAsync(_dbContext, app.Id, _dwhService);
        return dataSource.Id;
    }

    /// <summary>
    /// Each of the four builders returns a DataSourceIdFromApiGettingException with a localized
    /// message. They differ only in the resource key and the names inserted into it.
    /// </summary>
    private DataSourceIdFromApiGettingException BuildUnknownParameterFromRequestException(string parameter) =>
        new(_localizer["UnknownParameterFromRequest", parameter]);

    private DataSourceIdFromApiGettingException BuildUnknownParameterFromRequestBodyException(string parameter) =>
        new(_localizer["UnknownParameterFromRequestBody", parameter]);

    private DataSourceIdFromApiGettingException BuildParseParameterFailedException(string parameter, string type) =>
        new(_localizer["ParseParameterFailed", parameter, type]);

    private DataSourceIdFromApiGettingException BuildResourceGettingErrorException(string resource) =>
        new(_localizer["ResourceGettingError", resource]);

    #endregion
}
