/*
 * Talks to a geo server over HTTP for two operations: a reachability ping and fetching the layers
 * graph. Both look up a web service implementation for the setting's WebServiceType and build an
 * HttpClient through CreateHttpClient. That client may carry an Authorization header, and its
 * BaseAddress is taken from the setting's Url. CheckConnection pings through the client, while
 * GetLayersGraphAsync hands the client to the web service. CheckConnection turns most failures
 * into false, whereas GetLayersGraphAsync rethrows every typed exception after logging it and
 * replaces any other exception with a generic localized one.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Localization;
using ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices;
using ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP
{
    /// <summary>
    /// Holds no per-request state; every call builds and disposes its own HttpClient, so concurrent
    /// calls do not share headers.
    /// </summary>
    public sealed class GeoServerHttpConnector : IGeoServerHttpConnector
    {
        /// <summary>
        /// Log entries use GeoServerSetting as their category, not this connector type.
        /// </summary>
        private readonly ILogger<GeoServerSetting> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IWebServiceSelectionStrategy _webServiceSelectionStrategy;
        private readonly IHttpResponseMessageStatusInspector _httpResponseMessageStatusInspector;
        private readonly IAuthHeaderPreparerSelectorStrategy _authHeaderPreparerSelectorStrategy;

        public GeoServerHttpConnector(
            ILogger<GeoServerSetting> logger,
            IHttpClientFactory httpClientFactory,
            IStringLocalizer<SharedResource> localizer,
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
        
        /// <summary>
        /// A default WebServiceType returns true without any network call. Otherwise the result is
        /// the response's success flag, and failures are either rethrown or mapped to false
        /// depending on the exception type.
        /// </summary>
        public async Task<bool> CheckConnection(GeoServerSetting geoServerSetting)
        {
            try
            {
                // An unset type skips the ping entirely and reports the server as reachable.
                if (geoServerSetting.WebServiceType == default(Database.Models.Enums.GeoServer.WebServiceType))
                    return true;

                var webService = _webServiceSelectionStrategy.GetWebService(geoServerSetting.WebServiceType);
                using var httpClient = await CreateHttpClient(webService, geoServerSetting);
                var pingAttribution = webService.GetPingAttributionForUrl(geoServerSetting.Url);
                using var result = await httpClient.GetAsync(httpClient.BaseAddress!.AbsoluteUri + pingAttribution);

                // The inspector runs before the success flag is read. If it throws a
                // GeoServerResponseException, that exception is logged and rethrown below instead
                // of becoming false.
                _httpResponseMessageStatusInspector.Check(result);
                
                return result.IsSuccessStatusCode;
            }
            catch (TokenMissingException)
            {
                // A missing token reaches the caller unlogged.
                throw;
            }
            catch (NotSupportedWebServiceTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "A request was received to use a Geo Server Web Service type that is no longer supported."
                );
                throw;
            }
            catch(GeoServerResponseException exception)
            {
                _logger.LogError(
                    exception,
                    $"An error occurred while receiving a response from the geo server. Status {exception.StatusCode}. Uri: {exception.RequestUri}"
                );
                throw;
            }
            catch (UnknownAuthTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while determining the authorization type."
                );
                // Unlike GetLayersGraphAsync, unknown auth and web service types are reported as
                // an unreachable server instead of an error.
                return false;
            }
            catch (UnknownWebServiceTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while determining the web service type."
                );
                return false;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "An error occurred while connecting to the geo-server");
                // Any other failure also yields false, including transport errors and a Url that
                // cannot be parsed into a Uri.
                return false;
            }
        }

        /// <summary>
        /// Has no default-type shortcut, so an unset WebServiceType is passed to the selection
        /// strategy like any other value.
        /// </summary>
        public async Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(GeoServerSetting geoServerSetting)
        {
            try
            {
                var webService = _webServiceSelectionStrategy.GetWebService(geoServerSetting.WebServiceType);
                using var httpClient = await CreateHttpClient(webService, geoServerSetting);

                // The result is awaited inside the try and the using scope, so async failures
                // reach the handlers below and the client is disposed only after the web service
                // has finished with it.
                return await webService.GetLayersGraphAsync(httpClient);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (NotSupportedWebServiceTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "A request was received to use a Geo Server Web Service type that is no longer supported."
                );
                throw;
            }
            catch (NullableLayerResourceTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while trying to access a layer resource field."
                );
                throw;
            }
            catch (LayerResourceTypeNotImplementedException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while determining the layer resource type."
                );
                throw;
            }
            catch (UnknownAuthTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while determining the authorization type."
                );
                throw;
            }
            catch(GeoServerResponseException exception)
            {
                _logger.LogError(
                    exception,
                    $"An error occurred while receiving a response from the geo server. Status {exception.StatusCode}. Uri: {exception.RequestUri}"
                );
                throw;
            }
            catch(UnknownWebServiceTypeException exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while determining the web service type."
                );
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "An error occurred while getting graph layers from GeoServer.");
                // The caller receives only the localized message with no inner exception. The
                // original failure is preserved only in the log entry above.
                throw new Exception(_localizer["GeoServer.ErrorRequest"].ToString());
            }
        }

        /// <summary>
        /// The caller owns the returned client and must dispose it. Auth preparation runs before
        /// the Url is parsed, so an invalid Url fails only after the auth preparer has already run.
        /// </summary>
        private async Task<HttpClient> CreateHttpClient(IWebService webService, GeoServerSetting geoServerSetting)
        {
            var httpClient = _httpClientFactory.CreateClient();

            // When UseAuth is false, AuthType is never consulted and no header is added.
            if (geoServerSetting.UseAuth)
            {
                var authHeaderValue = await _authHeaderPreparerSelectorStrategy
                    .GetAuthHeaderPreparer(geoServerSetting.AuthType)
                    .PrepareAsync(geoServerSetting);
                
                _logger.LogInformation("Auth header prepared.");

                // A default header applies to every request sent through this client, including
                // the requests the web service makes inside GetLayersGraphAsync.
                httpClient.DefaultRequestHeaders.Add("Authorization", authHeaderValue);
            }

            // A relative or malformed Url throws here. CheckConnection then returns false, while
            // GetLayersGraphAsync throws the localized error.
            httpClient.BaseAddress = new Uri(geoServerSetting.Url);
            return httpClient;
        }
    }
}
