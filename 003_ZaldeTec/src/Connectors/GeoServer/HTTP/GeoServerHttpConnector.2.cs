/*
 * Checks whether a geo server is reachable and fetches its layer graph over HTTP. Both operations
 * choose an IWebService from the setting's WebServiceType and then build a client through
 * CreateHttpClient. That method adds an Authorization header when the setting asks for auth and
 * sets the base address from the setting's Url. The connection check sends a GET to a ping path
 * and passes the response to the status inspector; the layer fetch hands the client to the web
 * service. Failures are logged and then rethrown, turned into false, or replaced by a generic
 * localized exception.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using GeoServerModel = ZaldeTec.Models.GeoAnalytics.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP;

public sealed class GeoServerHttpConnector : IGeoServerHttpConnector
{
    private readonly ILogger<GeoServerSetting> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IStringLocalizer<GeoServerModel> _localizer;
    /// <summary>
    /// Maps a WebServiceType to the IWebService that supplies server paths and reads layers; the
    /// connector never builds those paths itself.
    /// </summary>
    private readonly IWebServiceSelectionStrategy _webServiceSelectionStrategy;
    private readonly IHttpResponseMessageStatusInspector _httpResponseMessageStatusInspector;
    private readonly IAuthHeaderPreparerSelectorStrategy _authHeaderPreparerSelectorStrategy;
        
    public GeoServerHttpConnector(
        ILogger<GeoServerSetting> logger, 
        IHttpClientFactory httpClientFactory, 
        IStringLocalizer<GeoServerModel> localizer, 
        IWebServiceSelectionStrategy webServiceSelectionStrategy, 
        IHttpResponseMessageStatusInspector httpResponseMessageStatusInspector, 
        IAuthHeaderPreparerSelectorStrategy authHeaderPreparerSelectorStrategy
        )
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _localizer = localizer;
        _webServiceSelectionStrategy = webServiceSelectionStrategy;
        _httpResponseMessageStatusInspector = httpResponseMessageStatusInspector;
        _authHeaderPreparerSelectorStrategy = authHeaderPreparerSelectorStrategy;
    }
        
    public async Task<bool> CheckConnection(GeoServerSetting geoServerSetting)
    {
        try
        {
            // Custom types report success without building a client or sending a request, so their
            // Url and auth settings are not exercised here.
            if (geoServerSetting.WebServiceType == Models.Enums.GeoServer.WebServiceType.Custom)
                return true;
                
            var webService = _webServiceSelectionStrategy.GetWebService(geoServerSetting.WebServiceType);

            using var httpClient = await CreateHttpClient(webService, geoServerSetting);
                
            var pingAttributionPath = webService.GetPingAttributionForUrl(geoServerSetting.Url);

            // The ping path is joined to the absolute base URI as plain text with no separator
            // added, so any slash between them must come from the path the web service returns.
            using var httpResponseMessage = await httpClient.GetAsync(httpClient.BaseAddress.AbsoluteUri + pingAttributionPath);
            // Check throws GeoServerResponseException for every non-success status, so the return
            // below only runs for success codes; the catch further down logs and rethrows 401, 403
            // and other failures.
            _httpResponseMessageStatusInspector.Check(httpResponseMessage);
            return httpResponseMessage.IsSuccessStatusCode;
        }
        catch (TokenMissingException)
        {
            // Missing-token errors reach the caller unlogged; without this catch, the catch-all at
            // the end would turn them into false.
            throw;
        }
        catch (NotSupportedWebServiceTypeException e)
        {
            _logger.LogError(e, "A request was received to use a Geo Server Web Service type that is no longer supported.");
            throw;
        }
        catch (GeoServerResponseException e2)
        {
            _logger.LogError(e2, $"An error occurred while receiving a response from the geo server. Status {e2.StatusCode}. Uri: {e2.RequestUri}");
            throw;
        }
        catch (UnknownAuthTypeException e3)
        {
            _logger.LogError(e3, "An error occurred while determining the authorization type.");
            return false;
        }
        catch (UnknownWebServiceTypeException e4)
        {
            _logger.LogError(e4, "An error occurred while determining the web service type.");
            return false;
        }
        catch (Exception e5)
        {
            // Any other failure, such as a Url that new Uri cannot parse or a network error from
            // GetAsync, is logged and reported as false.
            _logger.LogError(e5, "An error occurred while connecting to the geo-server");
            return false;
        }
    }
        
    public async Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(GeoServerSetting geoServerSetting)
    {
        try
        {
            var webService = _webServiceSelectionStrategy.GetWebService(geoServerSetting.WebServiceType);
                
            using var httpClient = await CreateHttpClient(webService, geoServerSetting);
                
            return await webService.GetLayersGraphAsync(httpClient);
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (NotSupportedWebServiceTypeException e)
        {
            _logger.LogError(e, "A request was received to use a Geo Server Web Service type that is no longer supported.");
            throw;
        }
        catch (NullableLayerResourceTypeException e)
        {
            _logger.LogError(e, "An error occurred while trying to access a layer resource field.");
            throw;
        }
        catch (LayerResourceTypeNotImplementedException e)
        {
            _logger.LogError(e, "An error occurred while determining the layer resource type.");
            throw;
        }
        catch (UnknownAuthTypeException e)
        {
            _logger.LogError(e, "An error occurred while determining the authorization type.");
            // Here an unknown auth type is rethrown, while CheckConnection turns the same error
            // into false.
            throw;
        }
        catch (GeoServerResponseException e2)
        {
            _logger.LogError(e2, $"An error occurred while receiving a response from the geo server. Status {e2.StatusCode}. Uri: {e2.RequestUri}");
            throw;
        }
        catch (UnknownWebServiceTypeException e3)
        {
            _logger.LogError(e3, "An error occurred while determining the web service type.");
            throw;
        }
        catch (Exception e4)
        {
            _logger.LogError(e4, "An error occurred while getting graph layers from GeoServer.");
            // Unlisted failures become a plain Exception holding the localized ErrorRequest text,
            // and the original exception survives only in the log entry above.
            throw new Exception(_localizer["ErrorRequest"].ToString());
        }
    }
        
    /// <summary>
    /// Returns a new client that the caller disposes. The preparer chosen for AuthType builds the
    /// header value, which is added as is to the default headers, so every request from this client
    /// carries it.
    /// </summary>
    private async Task<HttpClient> CreateHttpClient(IWebService webService, GeoServerSetting geoServerSetting)
    {
        var httpClient = _httpClientFactory.CreateClient();

        if (geoServerSetting.UseAuth)
        {
            var authHeaderPreparer = _authHeaderPreparerSelectorStrategy.GetAuthHeaderPreparer(geoServerSetting.AuthType);
                
            var authHeader = await authHeaderPreparer.PrepareAsync(geoServerSetting);
                
            _logger.LogInformation("Auth header prepared.");

            httpClient.DefaultRequestHeaders.Add("Authorization", authHeader);
        }
        
        // new Uri throws on a null or unparsable Url; CheckConnection turns that into false and
        // GetLayersGraphAsync into the generic exception.
        httpClient.BaseAddress = new Uri(geoServerSetting.Url);

        return httpClient;
    }
}
