using System.Net.Http;

namespace ZaldeTec.Connectors.GeoServer.HTTP
{
    /// <summary>
    /// This class provides a centralized mechanism to inspect <see cref="HttpResponseMessage.StatusCode"/> property.
    /// </summary>
    public interface IHttpResponseMessageStatusInspector
    {
        /// <summary>
        /// The return type is void, so an unacceptable status can only be reported by throwing.
        /// </summary>
        void Check(HttpResponseMessage httpResponseMessage);
    }
}
