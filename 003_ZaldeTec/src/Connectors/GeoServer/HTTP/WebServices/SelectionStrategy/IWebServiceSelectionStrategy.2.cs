/*
 * Returns the IWebService implementation for a WebServiceType, so callers can pick a service
 * without naming concrete classes.
 */
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices.SelectionStrategy
{
    public interface IWebServiceSelectionStrategy
    {
        IWebService GetWebService(WebServiceType type);
    }
}
