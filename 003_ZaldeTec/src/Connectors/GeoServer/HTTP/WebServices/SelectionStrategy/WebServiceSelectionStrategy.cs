/*
 * Picks the IWebService implementation for a requested WebServiceType from the injected set. WMS
 * and Custom return the first injected WmsWebService or CustomWebService, or null when none is
 * present. REST is refused with a localized not-supported exception, and any other value throws a
 * localized unknown-type exception.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy
{
    public sealed class WebServiceSelectionStrategy : IWebServiceSelectionStrategy
    {
        private readonly IEnumerable<IWebService> _webServices;
        private readonly IStringLocalizer<Database.Entities.GeoAnalytics.GeoServer> _localizer;

        public WebServiceSelectionStrategy(IEnumerable<IWebService> webServices,
            IStringLocalizer<Database.Entities.GeoAnalytics.GeoServer> localizer)
        {
            _webServices = webServices;
            _localizer = localizer;
        }

        /// <summary>
        /// Matching is by concrete type, so the order of the injected set matters only when several
        /// instances of one type are present.
        /// </summary>
        public IWebService GetWebService(WebServiceType type)
        {
            return type switch
            {
                WebServiceType.WMS => _webServices.FirstOrDefault(m => m is WmsWebService),
                WebServiceType.Custom => _webServices.FirstOrDefault(m => m is CustomWebService),
                WebServiceType.REST => throw new NotSupportedWebServiceTypeException(_localizer
                    .GetString("NotSupportedWebServiceType",
                        nameof(WebServiceType.REST))),
                _ => throw new UnknownWebServiceTypeException(
                    _localizer.GetString("UnknownWebServiceType"))
            };

        }
    }
}
