/*
 * Builds a tree of layer-group and layer nodes from REST endpoints. GetLayersGraphAsync lists
 * layers and resolves their titles through GetLayersAsync, which keeps resolved resources in
 * IMemoryCache keyed by base address and Authorization token. It then gathers global and
 * per-workspace group links, fetches each group's detail and turns every group into a node through
 * GetLayerNodeForGroup. Every request goes through GetResultReadingResponseSentHttpMessageAsync,
 * which checks the status and deserializes only when the expected top-level property is a JSON
 * object. The two attribution methods return the URL suffix a caller appends for service calls and
 * pings.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Groups;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Workspaces;
using ZaldeTec.DTOs.GeoServersDTOs.Layers;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using System.Text.Json;
using ClickHouse.Client.Utility;

namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

public sealed class RestWebService : IWebService
{
    private readonly IHttpResponseMessageStatusInspector _httpResponseMessageStatusChecker;
    private readonly IStringLocalizer<Models.GeoAnalytics.GeoServer> _localizer;
    private readonly IMemoryCache _memoryCache;

    public RestWebService(IHttpResponseMessageStatusInspector httpResponseMessageStatusChecker,
        IStringLocalizer<Models.GeoAnalytics.GeoServer> localizer,
        IMemoryCache memoryCache)
    {
        _httpResponseMessageStatusChecker = httpResponseMessageStatusChecker;
        _memoryCache = memoryCache;
        _localizer = localizer;
    }

    /// <summary>
    /// Returns one node per fetched group, each holding its nested members, followed by one flat
    /// node for every layer; a grouped layer therefore appears both inside its group and at the top
    /// level, and a nested group also appears as its own root.
    /// </summary>
    public async Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync(HttpClient httpClient)
    {
        var result = new List<LayersGraphNode>();

        // Endpoint paths are appended straight to the base address's absolute URI, so a base
        // ending in "/rest/" gives ".../rest/layers/".
        var layersResponse =
            await GetResultReadingResponseSentHttpMessageAsync<LayersResponse>(httpClient, $"{httpClient.BaseAddress.AbsoluteUri}layers/", "layers");

        // Null when the response lacks a "layers" object; GetLayersAsync treats a null list as
        // empty.
        var layers = await GetLayersAsync(httpClient, layersResponse?.Nesting?.Layers);

        var layerGroupsResponse =
            await GetResultReadingResponseSentHttpMessageAsync<LayerGroupsResponse>(httpClient, $"{httpClient.BaseAddress.AbsoluteUri}layergroups/", "layerGroups");

        // Group links from the global listing and from every workspace listing are collected here
        // before any group detail is fetched.
        var geoLinkLayerGroups  = new List<GeoLink>();

        if (layerGroupsResponse?.Nesting?.LayerGroups != null)
        {
            geoLinkLayerGroups.AddRange(layerGroupsResponse.Nesting.LayerGroups);
        }

        var workspacesResponse =
            await GetResultReadingResponseSentHttpMessageAsync<WorkspacesResponse>(httpClient, $"{httpClient.BaseAddress.AbsoluteUri}workspaces/", "workspaces");

        if (workspacesResponse?.Nesting?.Workspaces != null)
        {
            // One extra request per workspace to gather its workspace-scoped group links.
            foreach (var w in workspacesResponse?.Nesting?.Workspaces)
            {
                var lgr =
                    await GetResultReadingResponseSentHttpMessageAsync<LayerGroupsResponse>(
                        httpClient, $"{httpClient.BaseAddress.AbsoluteUri}workspaces/{w.Name}/layergroups/", "layerGroups");
                if (lgr?.Nesting?.LayerGroups != null)
                {
                    geoLinkLayerGroups.AddRange(lgr.Nesting.LayerGroups);
                }
            }
        }
        
        // Groups whose detail response lacks a "layerGroup" object are left out here, so
        // publications that name them are skipped later.
        var layerGroups = await GetGroupLayersAsync(httpClient, geoLinkLayerGroups);

        foreach (var layerGroup in layerGroups)
        {
            result.Add(GetLayerNodeForGroup(layerGroup, layerGroups, layers));
        }

        result.AddRange(from l in layers
            select new LayersGraphNode() { Name = l.Name, Title = l.Title });

        return result;
    }

    /// <summary>
    /// Suffix to reach the REST root: empty when the URL already ends with "/rest/", otherwise
    /// "rest/". The test is an exact, case-sensitive suffix match, so a URL ending in "/rest"
    /// without the slash still gets "rest/" appended.
    /// </summary>
    public string GetWebServiceAttributionForUrl(string url)
    {
        if (url.EndsWith("/rest/"))
        {
            return "";
        }

        return "rest/";
    }

    /// <summary>
    /// Ping suffix pointing at the layer listing: empty when the URL already ends with "layers/",
    /// otherwise "layers/".
    /// </summary>
    public string GetPingAttributionForUrl(string url)
    {
        if (url.EndsWith("layers/"))
        {
            return "";
        }

        return "layers/";
    }

    /// <summary>
    /// Sends a GET, hands the response to the status inspector before reading the body, then
    /// deserializes it; the response is disposed when the method returns.
    /// </summary>
    private async Task<T?> GetResultReadingResponseSentHttpMessageAsync<T>(HttpClient httpClient, string url,
        string jsonPropertyName)
    {
        using (var httpResponseMes = await httpClient.GetAsync(url))
        {
            _httpResponseMessageStatusChecker.Check(httpResponseMes);
            return await ReadFromJsonAsync<T>(httpResponseMes, jsonPropertyName);
        }
    }

    /// <summary>
    /// Returns default (null for reference types) unless the root has propertyName with the
    /// expected kind, object by default. The whole document, not just that property, is then
    /// deserialized into T, so T must be the wrapper type whose property matches propertyName. For
    /// example, a "layers" value that is an array instead of an object yields null.
    /// </summary>
    private async Task<T?> ReadFromJsonAsync<T>(HttpResponseMessage httpResponseMsg, string propertyName,
        JsonValueKind jsonValueKind = JsonValueKind.Object)
    {
        T? response = default;
        
        var jsonDocument = await JsonDocument.ParseAsync(await httpResponseMsg.Content.ReadAsStreamAsync());

        if (jsonDocument.RootElement.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == jsonValueKind)
        {
            // Default serializer options are used, so JSON names must match the JsonPropertyName
            // attributes with the same casing.
            response = JsonSerializer.Deserialize<T>(jsonDocument);
        }

        return response;
    }

    /// <summary>
    /// Builds the node for one group, recursing into nested groups named in its publications.
    /// Matching is by name only, and the first match wins. A publication that names no fetched
    /// group or layer is skipped, and so is any type other than layerGroup or layer.
    /// </summary>
    public LayersGraphNode GetLayerNodeForGroup(LayerGroup groupLayer, IEnumerable<LayerGroup> groupLayers,
        IEnumerable<LayerDto> layers)
    {
        var groupNodes = new List<LayersGraphNode>();

        foreach (var publish in groupLayer.Publishables.Publications)
        {
            switch (publish.Type)
            {
                case GeoLinkType.layerGroup:
                    var group = groupLayers.FirstOrDefault(gl => gl.Name == publish.Name);

                    if (group != null)
                    {
                        var nodeGroup = GetLayerNodeForGroup(group, groupLayers, layers);
                        groupNodes.Add(nodeGroup);
                    }

                    break;
                case GeoLinkType.layer:
                    var layer = layers.FirstOrDefault(gl => gl.Name == publish.Name);
                    if (layer != null)
                    {
                        var nodeLayer = new LayersGraphNode() { Name = layer.Name, Title = layer.Title };
                        groupNodes.Add(nodeLayer);
                    }

                    break;
            }
        }

        return new LayersGraphNode() { Title = groupLayer.Title, Name = groupLayer.Name, Nodes = groupNodes };
    }

    /// <summary>
    /// Fetches each group's detail from its href, one request per link in list order; a link listed
    /// twice yields the group twice.
    /// </summary>
    private async Task<IEnumerable<LayerGroup>> GetGroupLayersAsync(HttpClient httpClient,
        List<GeoLink> groupLayersLinks)
    {
        var groupLayers = new List<LayerGroup>();

        foreach (var gl in groupLayersLinks)
        {
            var layerGroup =
                await GetResultReadingResponseSentHttpMessageAsync<LayerGroupResponce>(httpClient, gl.Href, "layerGroup");
            if (layerGroup?.LayerGroup != null)
            {
                groupLayers.Add(layerGroup.LayerGroup);
            }
        }

        return groupLayers;
    }
    /// <summary>
    /// Resolves a title for every listed layer. Layers already in the per-credential cache are
    /// answered without a request. Uncached ones cost a layer request plus a feature or coverage
    /// request. The result lists cached layers first, then newly fetched ones.
    /// </summary>
    private async Task<IEnumerable<LayerDto>> GetLayersAsync(HttpClient httpClient, List<GeoLink> layerLinks)
    {
        var result = new List<LayerDto>();

        // Links served from the cache are removed from this list below, so only uncached links
        // reach the fetch loop.
        layerLinks ??= new List<GeoLink>();

        // Only the first Authorization value, if any, goes into the cache key, so different
        // credentials against the same server get separate caches.
        httpClient.DefaultRequestHeaders.TryGetValues("Authorization", out var tokenValues);
        var token = tokenValues?.FirstOrDefault();

        var cacheKey =
            $"GeoServerConnectorLayers{httpClient.BaseAddress}{token}";

        // On a miss, an empty dictionary is stored and read back; later Set calls then add to the
        // cached instance itself, so the next call sees them.
        if (!_memoryCache.TryGetValue<Dictionary<string, Resource?>>(cacheKey, out var resources))
        {
            resources = new Dictionary<string, Resource?>();
            _memoryCache.Set(cacheKey, resources);
            _memoryCache.TryGetValue<Dictionary<string, Resource?>>(cacheKey, out resources);
        }
        else
        {
            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            var keysToRemove = new List<string>();

            foreach (var res in resources!)
            {
                // Example: the cache holds hrefs A and B and the listing now has B and C. A is
                // evicted, B gets a DTO from its cached Title without a request, and only C is
                // fetched below.
                var link = layerLinks!.FirstOrDefault(x => x.Href == res.Key);

                if (link == null)
                {
                    keysToRemove.Add(res.Key);
                }
                else
                {
                    result.Add(new LayerDto()
                    {
                        Name = link.Name,
                        Href = link.Href,
                        Title = res.Value?.Title
                    });
                    layerLinks!.Remove(link);
                }
            }

            foreach (var key in keysToRemove)
            {
                resources.Remove(key);
            }
        }

        foreach (var layerLink in layerLinks!)
        {
            var layer = await GetResultReadingResponseSentHttpMessageAsync<LayerResponse>(httpClient, layerLink.Href, "layer");

            // A layer whose resource link has no href cannot be resolved, so the whole call fails
            // with a localized exception instead of skipping that layer.
            if (layer.Layer?.Resource?.Href == null)
            {
                throw new NullableLayerResourceTypeException(_localizer["NullableLayerResourceTypeException"]);
            }

            // The resource's "@class" decides which detail endpoint and wrapper are read:
            // "featureType" or "coverage".
            switch (layer.Layer?.Resource?.Type)
            {
                case LayerResourceType.FeatureType:
                    var feature = await GetResultReadingResponseSentHttpMessageAsync<FeatureResponse>(httpClient,
                            layer.Layer.Resource.Href, "featureType");
                    // Stored under the layer href, the key the cache-hit path matches against
                    // listing hrefs on the next call.
                    resources.Set(layerLink.Href, feature?.Feature);
                    result.Add(new LayerDto()
                    {
                        Name = layerLink.Name,
                        Href = layerLink.Href,
                        Title = feature?.Feature.Title
                    });
                    break;
                case LayerResourceType.Coverage:
                    var coverage = await GetResultReadingResponseSentHttpMessageAsync<CoverageResponse>(httpClient,
                        layer.Layer.Resource.Href, "coverage");
                    resources.Set(layerLink.Href, coverage?.Coverage);
                    result.Add(new LayerDto()
                    {
                        Name = layerLink.Name,
                        Href = layerLink.Href,
                        Title = coverage?.Coverage.Title
                    });
                    break;
                default:
                    // Any other resource type aborts the whole listing, including layers already
                    // gathered in this call.
                    throw new LayerResourceTypeNotImplementedException(_localizer["LayerResourceTypeNotImplementedException"]);
            }
        }

        return result;
    }
}
