/*
 * Builds a tree of GeoServer layers and layer groups from the REST API. It lists layers and both
 * global and per-workspace layer groups, fetches each group's details, and nests layers and
 * subgroups under them. Every request passes through one helper that lets the status inspector
 * throw on failure and unwraps the JSON only when the expected top-level property is an object.
 * Layer titles come from each layer's feature type or coverage. They are kept in an IMemoryCache
 * dictionary per server and Authorization header, so later calls fetch only layers not seen
 * before.
 */
namespace ZaldeTec.Connectors.GeoServer.HTTP.WebServices;

using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Groups;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Workspaces;
using ZaldeTec.DTOs.GeoServersDTOs.Layers;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.SerializationTypes.Enums.GeoServer;

using System.Net.Http.Json;
using System.Text.Json;

using ClickHouse.Client.Utility;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;

public sealed class RestWebService : IWebService
{
    private readonly IHttpResponseMessageStatusInspector _httpResponseMessageStatusChecker;
    private readonly IStringLocalizer<SharedResource>    _localizer;
    private readonly IMemoryCache                        _memoryCache;

    public RestWebService (
        IHttpResponseMessageStatusInspector httpResponseMessageStatusChecker,
        IStringLocalizer<SharedResource>    localizer, IMemoryCache memoryCache
    )
    {
        _httpResponseMessageStatusChecker = httpResponseMessageStatusChecker;
        _memoryCache = memoryCache;
        _localizer = localizer;
    }

    /// <summary>
    /// Collects layers first, then every group link, and resolves the groups. It returns one root
    /// node per group followed by one flat node per layer. A layer inside a group therefore also
    /// appears at root level, and a nested group appears both at root and under its parent.
    /// </summary>
    public async Task<IEnumerable<LayersGraphNode>> GetLayersGraphAsync ( HttpClient httpClient )
    {
        List<LayersGraphNode> result = new();
        LayersResponse? getLayerResult = await GetResultReadingResponseSentHttpMessageAsync<LayersResponse>(
            httpClient,
            httpClient.BaseAddress!.AbsoluteUri + "layers/",
            "layers" );

        // The list from the layers response is handed over as is, and GetLayersAsync removes
        // already-cached links from it while it works.
        IEnumerable<LayerDto>? layers = await GetLayersAsync( httpClient, getLayerResult?.Nesting?.Layers );
        var getLayerGroupsResult =
            await GetResultReadingResponseSentHttpMessageAsync<LayerGroupsResponse>(
                httpClient,
                httpClient.BaseAddress!.AbsoluteUri + "layergroups/",
                "layerGroups" );

        List<GeoLink> geoLinkLayerGroups =
            new();
        if ( getLayerGroupsResult?.Nesting?.LayerGroups != null )
        {
            geoLinkLayerGroups.AddRange( getLayerGroupsResult.Nesting.LayerGroups! );
        }
        var getWorkspacesResult =
            await GetResultReadingResponseSentHttpMessageAsync<WorkspacesResponse>(
                httpClient,
                httpClient.BaseAddress!.AbsoluteUri
              + "workspaces/",
                "workspaces" );
        if ( getWorkspacesResult?.Nesting?.Workspaces != null )
        {
            // Each workspace's own layergroups list is requested in turn, one request per
            // workspace, and its links are appended to the global ones.
            foreach ( var workspaceGroupLayer in getWorkspacesResult?.Nesting?.Workspaces! )
            {
                var workspacesLayerGroup =
                    await GetResultReadingResponseSentHttpMessageAsync<LayerGroupsResponse>(
                        httpClient,
                        $"{httpClient.BaseAddress!.AbsoluteUri}workspaces/{workspaceGroupLayer.Name}/layergroups/",
                        "layerGroups" );
                if ( workspacesLayerGroup?.Nesting?.LayerGroups != null )
                {
                    geoLinkLayerGroups.AddRange( workspacesLayerGroup.Nesting.LayerGroups );
                }
            }
        }

        var groupsLayers =
            await GetGroupLayersAsync( httpClient, geoLinkLayerGroups );

        foreach ( LayerGroup? groupsLayer in groupsLayers )
        {
            result.Add( GetLayerNodeForGroup( groupsLayer, groupsLayers, layers ) );
        }

        result.AddRange( layers.
            Select(
                l => new LayersGraphNode
                {
                    Name  = l.Name,
                    Title = l.Title
                } ) );

        return ( result );
    }

    public string GetWebServiceAttributionForUrl ( string url )
    {
        if ( url.EndsWith( "/rest/" ) )
        {
            return ( "" );
        }

        return ( "rest/" );
    }

    /// <summary>
    /// A URL ending in "rest/" gets "layers/" appended, while one already ending in "layers/" gets
    /// nothing.
    /// </summary>
    public string GetPingAttributionForUrl ( string url )
    {
        if ( url.EndsWith( "layers/" ) )
        {
            return ( "" );
        }

        return ( "layers/" );
    }

    #region Helpers

    /// <summary>
    /// Sends a GET and lets the inspector throw on any non-success status before the body is read.
    /// The response is disposed when the method returns.
    /// </summary>
    private async Task<T?> GetResultReadingResponseSentHttpMessageAsync<T> ( HttpClient httpClient, string url, string jsonPropertyName )
    {
        using HttpResponseMessage httpResponseMes = await httpClient.GetAsync( url );
        _httpResponseMessageStatusChecker.Check( httpResponseMes );
        return ( await ReadFromJsonAsync<T>( httpResponseMes, jsonPropertyName, JsonValueKind.Object ) );
    }

    /// <summary>
    /// Yields default unless the root object has propertyName with the requested kind. For example,
    /// a body of {"layers": ""} gives a String kind and so default, which callers treat as nothing
    /// found.
    /// </summary>
    private async Task<T?> ReadFromJsonAsync<T> ( HttpResponseMessage httpResponseMsg, string propertyName, JsonValueKind jsonValueKind = JsonValueKind.Object )
    {
        T? response = default;
        JsonDocument document = await JsonDocument.ParseAsync( await httpResponseMsg.Content.ReadAsStreamAsync() );
        if ( document.RootElement.TryGetProperty( propertyName, out var getProperty ) )
        {
            if ( getProperty.ValueKind == jsonValueKind )
            {
                // The whole root document is deserialized rather than the property alone, so T is
                // the wrapper type that holds that property.
                response = document.Deserialize<T>();
            }
        }

        return ( response );
    }

    #endregion

    /// <summary>
    /// Builds the node for one group. Layer publications are matched by name in layers, and nested
    /// groups are matched by name in groupLayers and recursed into. Publications with no match, or
    /// of another type, are dropped.
    /// </summary>
    public LayersGraphNode GetLayerNodeForGroup ( LayerGroup groupLayer, IEnumerable<LayerGroup> groupLayers, IEnumerable<LayerDto> layers )
    {
        List<LayersGraphNode> layerNodes =
            new();
        foreach ( TypedLink? publish in groupLayer.Publishables.Publications )
        {
            switch ( publish.Type )
            {
                case GeoLinkType.layer:
                    LayerDto? securedLayer =
                        layers.FirstOrDefault( gl => gl.Name == publish.Name );
                    if ( securedLayer != null )
                    {
                        LayersGraphNode layerNode =
                            new()
                            {
                                Name  = securedLayer.Name,
                                Title = securedLayer.Title
                            };
                        layerNodes.Add( layerNode );
                    }
                    break;
                case GeoLinkType.layerGroup:
                    LayerGroup? nestedGroupLayer =
                        groupLayers.FirstOrDefault( gl => gl.Name == publish.Name );
                    if ( nestedGroupLayer != null )
                    {
                        LayersGraphNode layerNode =
                            GetLayerNodeForGroup( nestedGroupLayer, groupLayers, layers );
                        layerNodes.Add( layerNode );
                    }
                    break;
            }
        }
        return ( new LayersGraphNode
        {
            Title = groupLayer.Title,
            Name  = groupLayer.Name,
            Nodes = layerNodes
        } );
    }

    /// <summary>
    /// Fetches each group link's detail document in order, one request per link, and skips
    /// responses whose layerGroup body is absent.
    /// </summary>
    private async Task<IEnumerable<LayerGroup>> GetGroupLayersAsync ( HttpClient httpClient, List<GeoLink> groupLayersLinks )
    {
        List<LayerGroup> groupLayers = new();
        foreach ( GeoLink link in groupLayersLinks )
        {
            var groupLayerResult = await GetResultReadingResponseSentHttpMessageAsync<LayerGroupResponce>(
                httpClient,
                link.Href,
                "layerGroup" );
            if ( groupLayerResult?.LayerGroup != null )
            {
                groupLayers.Add( groupLayerResult.LayerGroup );
            }
        }
        return ( groupLayers );
    }

    /// <summary>
    /// Returns name, href and title for each layer link, taking titles from the per-server cache
    /// and fetching resources only for links not found there.
    /// </summary>
    private async Task<IEnumerable<LayerDto>> GetLayersAsync ( HttpClient httpClient, List<GeoLink>? layerLinks )
    {
        List<LayerDto> result = new();
        layerLinks ??= new();

        // The first Authorization value is part of the cache key, so different credentials on the
        // same server keep separate title caches. Without the header, the key holds only the base
        // address.
        httpClient.DefaultRequestHeaders.TryGetValues( "Authorization", out IEnumerable<string>? authorization );

        var currentAuthorization = authorization?.FirstOrDefault();

        var key = $"GeoServerConnectorLayers{httpClient.BaseAddress}{currentAuthorization}";

        // On a miss, an empty dictionary is stored and read back. The cache holds that same
        // instance, so entries added below change the cached state without another Set.
        if ( !_memoryCache.TryGetValue( key, out Dictionary<string, Resource?>? resources ) )
        {
            resources = new();
            _memoryCache.Set( key, resources );
            _memoryCache.TryGetValue( key, out resources );
        }
        else
        {
            // Stale keys are gathered first and removed after the loop, because removing from a
            // dictionary while enumerating it would throw.
            List<string> toRemove = new();
            foreach ( var res in resources! )
            {
                // A cached href still in the current listing yields a result from its cached title
                // and is removed from layerLinks. This leaves only unseen links for the fetch loop
                // and shrinks the caller's list.
                GeoLink? link = layerLinks.FirstOrDefault( x => x.Href == res.Key );

                if ( link == null )
                {
                    toRemove.Add( res.Key );
                }
                else
                {
                    result.Add(
                        new LayerDto
                        {
                            Name  = link.Name,
                            Href  = link.Href,
                            Title = res.Value?.Title
                        } );

                    layerLinks.Remove( link );
                }
            }
            foreach ( string res in toRemove )
            {
                resources.Remove( res );
            }
        }
        // Each remaining link costs two requests: the layer document, then its resource document.
        foreach ( GeoLink layerLink in layerLinks )
        {
            var getLayerResult = await GetResultReadingResponseSentHttpMessageAsync<LayerResponse>(
                httpClient, layerLink.Href, "layer" );
            ResourceLink? toSafe =
                getLayerResult!.Layer?.Resource;
            // A layer with no resource or resource href fails the whole call with
            // NullableLayerResourceTypeException rather than being skipped.
            if ( toSafe == null || toSafe?.Href == null )
            {
                throw new NullableLayerResourceTypeException( _localizer[ "GeoServer.NullableLayerResourceTypeException" ].ToString() );
            }
            // Only feature types and coverages are handled, and any other resource type throws, so
            // one such layer aborts the whole listing.
            switch ( getLayerResult?.Layer?.Resource?.Type )
            {
                case LayerResourceType.FeatureType:
                    var getFeatureResult = await GetResultReadingResponseSentHttpMessageAsync<FeatureResponse>(
                        httpClient,
                        getLayerResult.Layer.Resource.Href,
                        "featureType" );
                    // Keyed by the layer href, matching the cache lookup above. The stored value
                    // is null when the featureType body was absent.
                    resources.Set( layerLink.Href, getFeatureResult?.Feature );
                    result.Add( new LayerDto
                    {
                        Name  = layerLink.Name,
                        Href  = layerLink.Href,
                        Title = getFeatureResult?.Feature.Title
                    } );
                    break;
                case LayerResourceType.Coverage:
                    var getCoverageResult = await GetResultReadingResponseSentHttpMessageAsync<CoverageResponse>(
                        httpClient,
                        getLayerResult.Layer.Resource.Href,
                        "coverage" );
                    resources.Set( layerLink.Href, getCoverageResult?.Coverage );
                    result.Add( new LayerDto
                    {
                        Name  = layerLink.Name,
                        Href  = layerLink.Href,
                        Title = getCoverageResult?.Coverage.Title
                    } );
                    break;
                default:
                    throw new LayerResourceTypeNotImplementedException( _localizer[ "GeoServer.LayerResourceTypeNotImplementedException" ].ToString() );
            }
        }

        return ( result );
    }
}
