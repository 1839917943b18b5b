/*
 * Keeps per-user Kerberos tickets for outgoing calls to external services in a named FusionCache,
 * keyed by service and current user. GetDelegatedTGSAsync creates an empty keeper entry, and
 * SaveTGSAsync, which needs that entry to exist, later fills it with the Negotiate token from the
 * request's Authorization header. GeoServer calls receive that token unchanged. DataSource calls
 * validate it with the API's keytab and exchange it at the KDC for a delegated ticket to the data
 * source's SPN. Which data source applies depends on the current request: its path is mapped to an
 * API method, and a handler reads query, route or JSON body values to resolve a data source id
 * through dashboards, applications, datasets or the DWH source. A missing or expired ticket throws
 * TokenMissingException carrying an Unauthorize or Redirect action for the caller to act on.
 */
using ZiggyCreatures.Caching.Fusion;

using System.Text.Json;
using System.Net.Http;
using System.Security.Claims;
using Kerberos.NET;
using Kerberos.NET.Client;
using Kerberos.NET.Configuration;
using Kerberos.NET.Crypto;
using Kerberos.NET.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Extensions.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.DashboardNS;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Export;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Models.TransformationsNS;
using ZaldeTec.Models.Variable;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.UserAuth.Models;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Formula;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Relations;
using Task = System.Threading.Tasks.Task;
using IOFile = System.IO.File;
using System.IO;
using Microsoft.Extensions.Primitives;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.Interfaces.Dwh;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

public sealed class ExternalTokensMemoryService : IExternalTokensMemoryService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Named cache "KerberosTickets"; each entry is a TemporaryTokenKeeper stored under the string
    /// from TokenMemoryKey.GetKey().
    /// </summary>
    private readonly IFusionCache                                          _cache;
    private readonly IUsersService                                         _usersService;
    private readonly IStringLocalizer<TokenMemoryKey>                      _localizer;
    private readonly ILogger<ExternalTokensMemoryService>                  _logger;
    /// <summary>
    /// Used only for reads that resolve which data source, and therefore which SPN, the current
    /// request targets.
    /// </summary>
    private readonly ZaldeTecDatabaseContext                                  _dbContext;
    /// <summary>
    /// Supplies ApiSPN, KeyTabPath, KRB5ConfigPath and the cache entry lifetime in minutes.
    /// </summary>
    private readonly KerberosSettings _kerberosSettings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IDwhService _dwhService;

    public ExternalTokensMemoryService(IHttpContextAccessor httpContextAccessor,
        IFusionCacheProvider cacheProvider,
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
        // Takes the named cache instance rather than the default one, so ticket entries stay
        // separate from other cached data.
        _cache               = cacheProvider.GetCache("KerberosTickets");
        _usersService        = usersService;
        _localizer           = localizer;
        _logger              = logger;
        _dbContext           = dbContext;
        _kerberosSettings    = kerberosSettings.Value;
        _loggerFactory       = loggerFactory;
        _traceEventsLogger   = traceEventsLogger;
        _dwhService          = dwhService;
    }

    /// <summary>
    /// Pairs the service with the current user's id, so one user's ticket is never looked up under
    /// another user's key.
    /// </summary>
    public async Task<TokenMemoryKey> GenerateTokenMemoryKey(ExternalService externalService)
    {
        var userId = await _usersService.GetCurrentUserIdAsync();

        return new TokenMemoryKey(externalService, userId);
    }

    /// <summary>
    /// Takes the raw cache key and sets TGS on the keeper returned by the cache; no set call
    /// follows, so the keeper object returned by TryGetAsync is the only thing changed.
    /// </summary>
    public async Task SaveTGSAsync(string memoryKey)
    {
        var maybeKeeper = await _cache.TryGetAsync<TemporaryTokenKeeper>(memoryKey);

        // A missing entry means GetDelegatedTGSAsync never created one for this key, or it
        // outlived CacheDurationInMinutes.
        if (!maybeKeeper.HasValue)
        {
            _logger.LogError($"Token keeper is not exist in cache by memory key: {memoryKey}");

            throw new TokenAddedException();
        }

        var tkKeeper = maybeKeeper.Value;

        // HttpContext is null when this runs outside an HTTP request, so there is no header to
        // read.
        if (_httpContextAccessor.HttpContext == null)
        {
            _logger.LogError("HttpContext not contains");

            throw new TokenAddedException();
        }

        var authHeader = _httpContextAccessor.HttpContext.Request.Headers.Authorization.ToString();

        // no TGS was sent to the client, start a session to get the ticket
        if (string.IsNullOrEmpty(authHeader))
        {
            _logger.LogTrace("Empty auth-header. Start unauthorize script.");

            // Unauthorize tells the caller to ask the client for a Negotiate token; the keeper
            // stays in the cache with TGS still null.
            throw new TokenMissingException(memoryKey, ActionReceiveToken.Unauthorize, AuthenticationScheme.Negotiate);
        }

        const string scheme = "Negotiate";

        // This is a substring test, not a prefix test. For "Negotiate YIIG..." the slice below
        // starts at index 10 (9 letters plus the space) and stores "YIIG...".
        if (!authHeader.Contains(scheme))
        {
            _logger.LogError($"Auth-header not contains needed scheme. Needed scheme: {scheme}.");

            throw new TokenAddedException();
        }

        // save TGS in from auth-header
        tkKeeper.TGS = authHeader[(scheme.Length + 1)..];

        _logger.LogTrace("TGS added in keeper.");
    }

    // request a token from the Kerberos server and return it
    public async Task<string?> GetDelegatedTGSAsync(TokenMemoryKey memoryKeyToken)
    {
        // The string form of the key is used both for the cache and inside any
        // TokenMissingException thrown below.
        var memoryKey = memoryKeyToken.GetKey();

        // Creates an empty keeper when none exists, which is what lets a later SaveTGSAsync find
        // an entry. The lifetime applies only when this call creates the entry.
        var tkKeeper = await _cache.GetOrSetAsync(
            memoryKey,
            new TemporaryTokenKeeper(),
            opt => opt.SetDuration(TimeSpan.FromMinutes(_kerberosSettings.CacheDurationInMinutes)));

        // A non-null TGS means SaveTGSAsync has already stored the client's token under this key.
        if (tkKeeper.TGS != null)
        {
            _logger.LogTrace("TGS found in cache.");

            // GeoServer gets the client's own token. DataSource first resolves the SPN from the
            // current request, then trades the token for a delegated ticket; any other enum value
            // throws.
            return memoryKeyToken.ExternalService switch
            {
                ExternalService.GeoServer => tkKeeper.TGS,
                ExternalService.DataSource => await RequestTGSFromKDCAsync(tkKeeper.TGS, await GetSpnAsync(), memoryKey),
                _ => throw new UnknownExternalServiceException($"Not found external service: {memoryKeyToken.ExternalService}"),
            };
        }

        _logger.LogTrace($"TGS not found in cache. Start redirect script.");

        // Redirect is used when the keeper exists but holds no token yet, including right after
        // the GetOrSetAsync above created it.
        throw new TokenMissingException(memoryKey, ActionReceiveToken.Redirect, AuthenticationScheme.Negotiate);
    }

    /// <summary>
    /// Checks configuration, loads the keytab and krb5 config from disk, validates the client's
    /// ticket as the API's SPN, then requests a ticket to spn on the user's behalf. The result is
    /// base64 text; key names the cache entry that is reset when the ticket fails validation.
    /// </summary>
    private async Task<string?> RequestTGSFromKDCAsync(string ticket, string spn, string key)
    {
        var apiSPN = _kerberosSettings.ApiSPN;
        var keyTabPath = _kerberosSettings.KeyTabPath;
        var krb5ConfigPath = _kerberosSettings.KRB5ConfigPath;

        // The three settings are checked in this order, and the first empty one stops the method
        // before any file is read.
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

        // The using declaration disposes the trace scope when the method leaves, on both the
        // success and the exception paths.
        using var tScope = _traceEventsLogger.DeriveTraceEventsLogScope("Requesting TGS from KDC");

        // Both files are read and parsed on every call; nothing here keeps them between requests.
        var keytab = await GetKeyTabAsync(keyTabPath);
        var krb5Config = await GetKrb5ConfigAsync(krb5ConfigPath);
        // The authenticator decrypts the client's ticket with the keytab keys for apiSPN, so the
        // keytab must match that SPN.
        var kerberosClient = new KerberosAuthenticator(apiSPN, keytab, krb5Config, _loggerFactory);

        ClaimsIdentity identity;

        try
        {
            // checking the ticket for validity
            identity = await kerberosClient.Authenticate(ticket);
        }
        catch (KerberosValidationException e)
        {
            // KerberosValidationException is caught before the general Exception handler, so an
            // invalid or expired ticket follows this path rather than being wrapped as an
            // ApiSPNException.
            _logger.LogTrace(e, "TGS is expired. Start redirect script.");

            // remove invalid data from the cache and call the user's authorization again
            await _cache.RemoveAsync(key);

            // Replacing the entry with an empty keeper makes the next GetDelegatedTGSAsync see TGS
            // == null and ask for a redirect, instead of retrying the rejected ticket.
            await _cache.SetAsync(
                key,
                new TemporaryTokenKeeper(),
                opt => opt.SetDuration(TimeSpan.FromMinutes(_kerberosSettings.CacheDurationInMinutes)));

            throw new TokenMissingException(key, ActionReceiveToken.Redirect, AuthenticationScheme.Negotiate);
        }
        catch (Exception e)
        {
            // Any other authentication failure is wrapped as ApiSPNException, with the original
            // message passed into the localized text and the original exception kept as the inner
            // exception.
            _logger.LogError(e, $"Kerberos authentication failed: {e.Message}");

            throw new ApiSPNException(_localizer["KerberosAuthFailed", e.Message], e);
        }

        // The cast to KerberosIdentity sits inside this try, so a failed cast reaches the general
        // catch below and becomes a DelegatedTGSException.
        try
        {
            // request a delegated ticket
            var delegatedTGS = await ((KerberosIdentity)identity).GetDelegatedServiceTicket(spn);
            // EncodeGssApi wraps the AP-REQ in GSS-API framing, and Base64 turns it into the same
            // text form this service reads from a Negotiate header.
            var base64Token = Convert.ToBase64String(delegatedTGS.ApReq.EncodeGssApi().ToArray());

            tScope.Log("Delegated TGS requested successfully.");

            return base64Token;
        }
        catch (KerberosProtocolException e)
        {
            // Exceptions thrown from these cases leave the method; the general catch below belongs
            // to the same try and cannot catch them.
            switch (e.Error.ErrorCode)
            {
                // The log links KDC_ERR_BADOPTION to delegation setup, and KDC_ERR_PREAUTH_FAILED
                // to the ApiSPN setting.
                case KerberosErrorCode.KDC_ERR_BADOPTION:
                    _logger.LogError(e, "Delegation is not configured properly.");
                    throw new DelegatedTGSException(_localizer["DelegationNotConfigured"], e);

                case KerberosErrorCode.KDC_ERR_PREAUTH_FAILED:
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

    /// <summary>
    /// Reads the whole keytab file as bytes and parses it into a KeyTable. Each failure is rethrown
    /// as KeyTabPathException with a message suited to its cause.
    /// </summary>
    private async Task<KeyTable> GetKeyTabAsync(string keyTabPath)
    {
        try
        {
            return new KeyTable(await IOFile.ReadAllBytesAsync(keyTabPath));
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
            _logger.LogError(e,e.Message);

            throw new KeyTabPathException(e.Message, e);
        }
    }

    /// <summary>
    /// Parses the whole krb5 configuration file text; as with the keytab, only a missing directory
    /// gets the localized not-found message.
    /// </summary>
    private async Task<Krb5Config> GetKrb5ConfigAsync(string krb5ConfigPath)
    {
        try
        {
            return Krb5Config.Parse(await IOFile.ReadAllTextAsync(krb5ConfigPath));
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

    /// <summary>
    /// The SPN is stored as a DataSourceParameters row named "SPN" for the data source resolved
    /// from the current request.
    /// </summary>
    private async Task<string> GetSpnAsync()
    {
        var dataSourceId = await GetDataSourceIdFromApiAsync();

        var spn = await _dbContext.DataSourceParameters
            .FirstOrDefaultAsync(p => p.DataSourceId == dataSourceId && p.Name == "SPN");

        // A missing row and an empty value are treated alike.
        if (string.IsNullOrEmpty(spn?.Value))
        {
            _logger.LogError("SPN is not set in DataSource parameters.");

            throw new DataSourceSPNException(_localizer["DataSourceSPNIsNotSet"]);
        }

        return spn.Value;
    }

    /// <summary>
    /// Maps the request path to an ApiMethod and dispatches to that method's handler. The handler's
    /// task is returned without being awaited, so the catch below sees only synchronous throws:
    /// Unknown, unhandled enum values, and parameter errors from the three handlers not marked
    /// async. Failures inside async handlers surface when the caller awaits.
    /// </summary>
    public Task<int> GetDataSourceIdFromApiAsync()
    {
        var apiMethod = DefineMethod();

        try
        {
            return apiMethod switch
            {
                ApiMethod.ModelDataConfigGetModelDataConfigsQueryResult => GetDataSourceIdForGetDataConfigsQueryResultAsync(),
                ApiMethod.GetFilterOptions => GetDataSourceIdForGetFilterOptionsAsync(),
                ApiMethod.GetModelTablePreview => GetDataSourceIdForGetModelTablePreviewAsync(),
                ApiMethod.GetJoinablePreview => GetDataSourceIdForGetJoinablePreviewAsync(),
                ApiMethod.GetDataSetSchemas => GetDataSourceIdForGetDataSetSchemasAsync(),
                ApiMethod.GetCheckTransformations => GetDataSourceIdForGetCheckTransformationsAsync(),
                ApiMethod.PostModelRelationship => GetDataSourceIdForPostModelRelationshipAsync(),
                ApiMethod.PutModelRelationship => GetDataSourceIdForPutModelRelationshipAsync(),
                ApiMethod.GetModelRelationshipCompatibility => GetDataSourceIdForGetModelRelationshipCompatibilityAsync(),
                ApiMethod.GetModelInvalidRelationships => GetDataSourceIdForGetModelInvalidRelationshipsAsync(),
                ApiMethod.GetModelInfo => GetDataSourceIdForGetModelInfoAsync(),
                ApiMethod.PostCalendar => GetDataSourceIdForPostCalendarAsync(),
                ApiMethod.PutCalendar => GetDataSourceIdForPutCalendarAsync(),
                ApiMethod.GetFilterOptionsEtl => GetDataSourceIdForGetFilterOptionsEtlAsync(),
                ApiMethod.ExportDataConfigPost => GetDataSourceIdForPostExportAsync(),
                ApiMethod.PostVariable => GetDataSourceIdForPostVariableAsync(),
                ApiMethod.PutVariable => GetDataSourceIdForPutVariableAsync(),
                ApiMethod.PostFormula => GetDataSourceIdForPostFormulaAsync(),
                ApiMethod.PutFormula => GetDataSourceIdForPutFormulaAsync(),
                ApiMethod.GetDataSetMetaData => GetDataSourceIdForGetDataSetMetaDataAsync(),
                ApiMethod.GetApplicationDataSetsMetaData => GetDataSourceIdForGetApplicationDataSetsMetaDataAsync(),
                ApiMethod.Unknown => throw new InvalidOperationException("API method is not supported for Kerberos authentication"),
                _ => throw new NotImplementedException($"API method {apiMethod} handler not implemented"),
            };
        }
        catch
        {
            // Logged at Information level before rethrowing, with the method name as the format
            // argument; the exception itself is not passed to the logger.
            _logger.LogInformation(
                "An error occurred while reading parameters from a request to generate a key in the ticket cache. Most likely, the contract between the client and the API was changed. Method: {0}.",
                apiMethod);

            throw;
        }
    }

    #region HELPERS

    /// <summary>
    /// Never throws: any exception while resolving the path leaves ApiMethod.Unknown. A non-success
    /// status is only logged, and its Result is still used.
    /// </summary>
    private ApiMethod DefineMethod()
    {
        var apiMethod = ApiMethod.Unknown;

        try
        {
            var resultOperation = ApiMethodsMethodHelper.DefineMethod(_httpContextAccessor.HttpContext?.Request.Path.ToString());

            if (resultOperation.Status != ZaldeTec.Core.Operations.StatusOperation.Success)
            {
                if (resultOperation.Exception != null)
                {
                    _logger.LogError(resultOperation.Exception.Message);
                }
                else
                {
                    _logger.LogError(resultOperation.Status.ToString(), "There were difficulties in determining the method.");
                }
            }

            apiMethod = resultOperation.Result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "There were difficulties in determining the method.");
        }

        return apiMethod;
    }

    /// <summary>
    /// Returns the first data source whose category is Dwh; non-direct datasets and section access
    /// tables resolve to this id.
    /// </summary>
    private async Task<int> GetDwhSourceIdAsync()
    {
        var dwhSource = await _dbContext.DataSources.FirstOrDefaultAsync(p => p.Category == DataSourceCategory.Dwh);

        return dwhSource.Id;
    }

    /// <summary>
    /// Reads the JSON body without consuming it. EnableBuffering and the position resets let later
    /// model binding read the same body again. leaveOpen is true so disposing the reader does not
    /// close the request stream, and -1 selects the default buffer size.
    /// </summary>
    private async Task<T> DeserializeRequestBodyAsync<T>()
    {
        // required for read multiple times
        var request = _httpContextAccessor.HttpContext.Request;
        request.EnableBuffering();
        request.Body.Position = 0;

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, };
        using var reader = new StreamReader(request.Body, System.Text.Encoding.UTF8, false, -1, true);
        var body = await reader.ReadToEndAsync();

        // reset position
        request.Body.Position = 0;

        // Property names match case-insensitively. A body of "null" yields null, which the
        // handlers catch through their body?. checks.
        return JsonSerializer.Deserialize<T>(body, options);
    }

    #endregion

    #region GET_DATA_SOURCE_ID_HANDLERS

    /// <summary>
    /// Resolves the data source through dashboard, then application. The Include chain loads the
    /// application's datasets alongside the dashboard.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetDataConfigsQueryResultAsync()
    {
        var body = await DeserializeRequestBodyAsync<DashboardItemInputViewModelOld>();
        // The discard only validates: it throws when the body or DashboardId is null, and
        // otherwise the value is read again below.
        _ = body?.DashboardId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.DashboardId));

        var dashboard = _dbContext.Dashboards
             .Include(u => u.Application)
             .ThenInclude(u => u.ApplicationDataSets)
             .ThenInclude(u => u.DataSet)
             .FirstOrDefault(x => x.Id == body.DashboardId);

        if (dashboard == null)
        {
            throw BuildResourceGettingErrorException(nameof(Dashboard));
        }

        return await GetDataSourceIdFromApplicationAsync(dashboard.Application);
    }

    private async Task<int> GetDataSourceIdForGetFilterOptionsAsync()
    {
        var body = await DeserializeRequestBodyAsync<FilterOptionsInputPaginator>();
        // nameof yields only the last identifier, so the message names "ApplicationId", not the
        // full path.
        _ = body?.FilterOptionsInput?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.FilterOptionsInput.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.FilterOptionsInput.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForGetModelTablePreviewAsync()
    {
        // Comparing with != true also treats a null HttpContext as a missing parameter.
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("dataset_id", out var stringDatasetId) != true)
        {
            throw BuildUnknownParameterFromRequestException("dataset_id");
        }

        // StringValues converts to one string. A repeated parameter such as
        // ?dataset_id=5&dataset_id=6 becomes "5,6" and fails to parse.
        if (!int.TryParse(stringDatasetId, out var datasetId))
        {
            throw BuildParseParameterFailedException("dataset_id", "int");
        }

        // EtlTables can return a DataSet or a SectionAccessTable, and the switch below picks the
        // source by runtime type.
        var dataset = await _dbContext.EtlTables.FirstOrDefaultAsync(p => p.Id == datasetId);

        // Non-direct datasets and section access tables resolve to the DWH source, and a direct
        // dataset to its own DataSourceId. Null or any other EtlTable type counts as not found.
        return dataset switch
        {
            DataSet { IsDirect: false }     => await GetDwhSourceIdAsync(),
            SectionAccessTable              => await GetDwhSourceIdAsync(),
            DataSet { IsDirect: true } item => item.DataSourceId,
            _                               => throw BuildResourceGettingErrorException(nameof(EtlTable)),
        };
    }

    private async Task<int> GetDataSourceIdForGetJoinablePreviewAsync()
    {
        // Reads the id from route values, not the query string, so it depends on the route
        // template naming it "dataSetId".
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("dataSetId", out var dataSetIdValue) != true)
        {
            throw BuildUnknownParameterFromRequestException("dataSetId");
        }

        if (!int.TryParse(dataSetIdValue?.ToString(), out var dataSetId))
        {
            throw BuildParseParameterFailedException("dataSetId", "int");
        }

        var dataSet = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == dataSetId);

        if (dataSet == null)
        {
            throw BuildResourceGettingErrorException(nameof(DataSet));
        }

        // Same rule as the EtlTable switch: only direct datasets keep their own data source.
        var dataSourceId = dataSet.IsDirect ? dataSet.DataSourceId : await GetDwhSourceIdAsync();

        return dataSourceId;
    }

    /// <summary>
    /// Takes the data source id from the query string and checks that source's datasets.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetDataSetSchemasAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("datasource_id", out var stringDataSourceId) != true)
        {
            throw BuildUnknownParameterFromRequestException("datasource_id");
        }

        if (!int.TryParse(stringDataSourceId, out var dataSourceId))
        {
            throw BuildParseParameterFailedException("datasource_id", "int");
        }

        var dataSource = await _dbContext.DataSources
            .Include(p => p.DataSets)
            .FirstOrDefaultAsync(x => x.Id == dataSourceId);

        if (dataSource == null)
        {
            throw BuildResourceGettingErrorException(nameof(DataSource));
        }

        // One non-direct dataset is enough to switch to the DWH. For example, source 7 with a
        // direct and a non-direct dataset gives the DWH id, while source 7 with no datasets gives
        // 7, because Exists is false on an empty list.
        return dataSource.DataSets.Exists(p => !p.IsDirect) ? await GetDwhSourceIdAsync() : dataSource.Id;
    }

    /// <summary>
    /// Same rule as the schemas handler, but the id comes from the JSON body.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetCheckTransformationsAsync()
    {
        var body = await DeserializeRequestBodyAsync<TransformationCheckViewModel>();
        _ = body?.DataSourceId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.DataSourceId));

        var dataSource = await _dbContext.DataSources
            .Include(p => p.DataSets)
            .FirstOrDefaultAsync(x => x.Id == body.DataSourceId);

        if (dataSource == null)
        {
            throw BuildResourceGettingErrorException(nameof(DataSource));
        }

        return dataSource.DataSets.Exists(p => !p.IsDirect) ? await GetDwhSourceIdAsync() : dataSource.Id;
    }

    /// <summary>
    /// Post and put for relationships read the same body type and resolve through the application's
    /// external id.
    /// </summary>
    private async Task<int> GetDataSourceIdForPostModelRelationshipAsync()
    {
        var body = await DeserializeRequestBodyAsync<RelationshipViewModel>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutModelRelationshipAsync()
    {
        var body = await DeserializeRequestBodyAsync<RelationshipViewModel>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    /// <summary>
    /// Loads the relationship with its application and datasets, then resolves the data source from
    /// that application.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetModelRelationshipCompatibilityAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("relationship_id", out var stringRelationshipId) != true)
        {
            throw BuildUnknownParameterFromRequestException("relationship_id");
        }

        if (!int.TryParse(stringRelationshipId, out var relationshipId))
        {
            throw BuildParseParameterFailedException("relationship_id", "int");
        }

        var modelRelationship = await _dbContext.ModelRelationshipsBase
            .Include(x => x.Application)
            .ThenInclude(p => p.ApplicationDataSets)
            .ThenInclude(p => p.DataSet)
            .FirstOrDefaultAsync(x => x.Id == relationshipId);

        if (modelRelationship == null)
        {
            throw BuildResourceGettingErrorException(nameof(ModelRelationshipBase));
        }

        return await GetDataSourceIdFromApplicationAsync(modelRelationship.Application);
    }

    /// <summary>
    /// Not async, so parameter errors here throw directly and reach the catch in
    /// GetDataSourceIdFromApiAsync.
    /// </summary>
    private Task<int> GetDataSourceIdForGetModelInvalidRelationshipsAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var idValue) != true)
        {
            throw BuildUnknownParameterFromRequestException("id");
        }

        if (!Guid.TryParse(idValue?.ToString(), out var applicationId))
        {
            throw BuildParseParameterFailedException("id", nameof(Guid));
        }

        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    /// <summary>
    /// Same route-value and Guid handling as the invalid-relationships handler.
    /// </summary>
    private Task<int> GetDataSourceIdForGetModelInfoAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var idValue) != true)
        {
            throw BuildUnknownParameterFromRequestException("id");
        }

        if (!Guid.TryParse(idValue?.ToString(), out var applicationId))
        {
            throw BuildParseParameterFailedException("id", nameof(Guid));
        }
        
        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    /// <summary>
    /// A new calendar has no row yet, so it resolves through the application named in the body.
    /// </summary>
    private async Task<int> GetDataSourceIdForPostCalendarAsync()
    {
        var body = await DeserializeRequestBodyAsync<CalendarViewModel>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    /// <summary>
    /// An existing calendar is looked up by its route "id" among DataSets, using the direct or DWH
    /// rule.
    /// </summary>
    private async Task<int> GetDataSourceIdForPutCalendarAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("id", out var stringCalendarId) != true)
        {
            throw BuildUnknownParameterFromRequestException("id");
        }

        if (!int.TryParse(stringCalendarId?.ToString(), out var calendarId))
        {
            throw BuildParseParameterFailedException("id", "int");
        }

        var calendar = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == calendarId);

        if (calendar == null)
        {
            throw BuildResourceGettingErrorException(nameof(DataSet));
        }

        return calendar.IsDirect ? calendar.DataSourceId : await GetDwhSourceIdAsync();
    }

    /// <summary>
    /// The dataset id is nested in FilterOptionsEtlInput; a null body, a null input or a null id
    /// all throw here.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetFilterOptionsEtlAsync()
    {
        var body = await DeserializeRequestBodyAsync<FilterOptionsEtlPaginator>();
        _ = body?.FilterOptionsEtlInput?.DataSetId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.FilterOptionsEtlInput.DataSetId));

        var dataSet = await _dbContext.DataSets.FirstOrDefaultAsync(x => x.Id == body.FilterOptionsEtlInput.DataSetId);

        if (dataSet == null)
        {
            throw BuildResourceGettingErrorException(nameof(DataSet));
        }

        return dataSet.IsDirect ? dataSet.DataSourceId : await GetDwhSourceIdAsync();
    }

    /// <summary>
    /// Uses the same dashboard-to-application path as the dashboard query handler.
    /// </summary>
    private async Task<int> GetDataSourceIdForPostExportAsync()
    {
        var body = await DeserializeRequestBodyAsync<ExportDataConfigViewModelOld>();
        _ = body?.DashboardId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.DashboardId));

        var dashboard = _dbContext.Dashboards.Include(u => u.Application)
            .ThenInclude(u => u.ApplicationDataSets)
            .ThenInclude(u => u.DataSet)
            .FirstOrDefault(x => x.Id == body.DashboardId);

        if (dashboard == null)
        {
            throw BuildResourceGettingErrorException(nameof(Dashboard));
        }

        return await GetDataSourceIdFromApplicationAsync(dashboard.Application);
    }

    /// <summary>
    /// Variable and formula post and put handlers all resolve through the ApplicationId in their
    /// bodies.
    /// </summary>
    private async Task<int> GetDataSourceIdForPostVariableAsync()
    {
        var body = await DeserializeRequestBodyAsync<VariableRequest>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutVariableAsync()
    {
        var body = await DeserializeRequestBodyAsync<VariableRequest>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPostFormulaAsync()
    {
        var body = await DeserializeRequestBodyAsync<FormulaViewModel>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    private async Task<int> GetDataSourceIdForPutFormulaAsync()
    {
        var body = await DeserializeRequestBodyAsync<FormulaViewModel>();
        _ = body?.ApplicationId ?? throw BuildUnknownParameterFromRequestBodyException(nameof(body.ApplicationId));

        return await GetDataSourceIdFromApplicationIdAsync(body.ApplicationId);
    }

    /// <summary>
    /// Same type switch as GetDataSourceIdForGetModelTablePreviewAsync, but the id comes from the
    /// "datasetId" route value.
    /// </summary>
    private async Task<int> GetDataSourceIdForGetDataSetMetaDataAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.RouteValues.TryGetValue("datasetId", out var stringDatasetId) != true)
        {
            throw BuildUnknownParameterFromRequestException("datasetId");
        }

        if (!int.TryParse(stringDatasetId?.ToString(), out var datasetId))
        {
            throw BuildParseParameterFailedException("datasetId", "int");
        }

        var dataset = await _dbContext.EtlTables.FirstOrDefaultAsync(x => x.Id == datasetId);

        return dataset switch
        {
            DataSet { IsDirect: false }     => await GetDwhSourceIdAsync(),
            SectionAccessTable              => await GetDwhSourceIdAsync(),
            DataSet { IsDirect: true } item => item.DataSourceId,
            _                               => throw BuildResourceGettingErrorException(nameof(EtlTable)),
        };
    }

    /// <summary>
    /// Reads the application Guid from the query string; not async, so its parameter errors throw
    /// synchronously.
    /// </summary>
    private Task<int> GetDataSourceIdForGetApplicationDataSetsMetaDataAsync()
    {
        if (_httpContextAccessor.HttpContext?.Request.Query.TryGetValue("applicationId", out var stringApplicationId) != true)
        {
            throw BuildUnknownParameterFromRequestException("applicationId");
        }

        if (!Guid.TryParse(stringApplicationId.ToString(), out var applicationId))
        {
            throw BuildParseParameterFailedException("applicationId", nameof(Guid));
        }

        return GetDataSourceIdFromApplicationIdAsync(applicationId);
    }

    #endregion

    #region GENERAL_UTILITY

    /// <summary>
    /// Matches on ExternalId (the public Guid), not the primary key. A missing application passes
    /// null on, and the next method turns it into a not-found exception.
    /// </summary>
    private async Task<int> GetDataSourceIdFromApplicationIdAsync(Guid applicationId)
    {
        var application = await _dbContext.Applications
            .Include(p => p.ApplicationDataSets)
            .ThenInclude(p => p.DataSet)
            .FirstOrDefaultAsync(x => x.ExternalId == applicationId);

        return await GetDataSourceIdFromApplicationAsync(application);
    }

    /// <summary>
    /// Passes the application's internal Id to DataSourceHelper together with the DWH service, and
    /// returns the id of the data source it yields.
    /// </summary>
    private async Task<int> GetDataSourceIdFromApplicationAsync(ZaldeTec.Models.Application? app)
    {
        if (app == null)
        {
            throw BuildResourceGettingErrorException(nameof(Application));
        }

        var dataSource = await DataSourceHelper.GetDataSourceAsync(_dbContext, app.Id, _dwhService);
        return dataSource.Id;
    }

    #endregion

    #region EXCEPTION_BUILDERS

    /// <summary>
    /// All four builders produce DataSourceIdFromApiGettingException, with localized text formatted
    /// with the parameter, type or resource name.
    /// </summary>
    private DataSourceIdFromApiGettingException BuildUnknownParameterFromRequestException(string parameter)
        => new(_localizer["UnknownParameterFromRequest", parameter]);

    private DataSourceIdFromApiGettingException BuildUnknownParameterFromRequestBodyException(string parameter)
        => new(_localizer["UnknownParameterFromRequestBody", parameter]);

    private DataSourceIdFromApiGettingException BuildParseParameterFailedException(string parameter, string type)
        => new(_localizer["ParseParameterFailed", parameter, type]);

    private DataSourceIdFromApiGettingException BuildResourceGettingErrorException(string resource)
        => new(_localizer["ResourceGettingError", resource]);

    #endregion
}
