/*
 * Maps the workspace listing: "workspaces" holds an object whose "workspace" array becomes links;
 * RestWebService uses each Name to build per-workspace group URLs.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Workspaces;

public class WorkspacesResponse
{
    [JsonPropertyName("workspaces")]
    public WorkspacesResponseNesting Nesting { get; set; }
}

public class WorkspacesResponseNesting
{
    [JsonPropertyName("workspace")]
    public List<GeoLink> Workspaces { get; set; }
}
