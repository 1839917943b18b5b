/*
 * Builds a layer tree from a WMS GetCapabilities document. It sends one GET to the base address
 * plus the capabilities query, passes the response to the status inspector, deserializes the XML
 * into WmsCapabilities and converts each top-level layer into a node through the recursive
 * GetLayerNode. Roots are returned ordered by how many direct children they have, largest first.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

public sealed class WmsWebService : IWebService
{
    private readonly IHttpResponseMessageStatusInspector _httpResponseMessageStatusChecker;

    public WmsWebService(IHttpResponseMessageStatusInspector httpResponseMessageStatusChecker)
    {
        _httpResponseMessageStatusChecker = httpResponseMessageStatusChecker;
    }

    public async Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(HttpClient httpClient)
    {
        var result = new List<LayersGraphNode>();

        var httpResponseMessage =
            await httpClient.GetAsync($"{httpClient.BaseAddress.AbsoluteUri}?service=wms&request=GetCapabilities");
        _httpResponseMessageStatusChecker.Check(httpResponseMessage);

        var stream = await httpResponseMessage.Content.ReadAsStreamAsync();
        var serializer = new XmlSerializer(typeof(WmsCapabilities));
        // The root element must be WMS_Capabilities in the WMS namespace; otherwise XmlSerializer
        // throws rather than returning null.
        var wmsCapabilities = serializer.Deserialize(stream) as WmsCapabilities;

        if (wmsCapabilities?.Capability?.LayersInformation?.Layers is not null)
        {
            foreach (var layer in wmsCapabilities.Capability.LayersInformation.Layers)
            {
                result.Add(GetLayerNode(layer));
            }
        }

        // OrderByDescending is a stable sort, so roots with equal child counts keep document
        // order; the sequence is sorted lazily, when it is enumerated.
        return result.OrderByDescending(x => x.Nodes.Count());
    }

    /// <summary>
    /// Ping suffix: empty when the URL already ends with the GetCapabilities query, compared
    /// case-sensitively, otherwise that query itself.
    /// </summary>
    public string GetPingAttributionForUrl(string url)
    {
        if (url.EndsWith("?service=wms&request=GetCapabilities"))
        {
            return "";
        }

        return "?service=wms&request=GetCapabilities";
    }

    /// <summary>
    /// Recurses through child layers to any depth; a layer element without a Name element leaves
    /// Name null on its node.
    /// </summary>
    private LayersGraphNode GetLayerNode(Layer layer)
    {
        var groupNodes = new List<LayersGraphNode>();
        foreach (var l in layer.Layers)
        {
            var nodeGroup = GetLayerNode(l);
            groupNodes.Add(nodeGroup);
        }

        return new LayersGraphNode() { Title = layer.Title, Name = layer.Name, Nodes = groupNodes };
    }
}
