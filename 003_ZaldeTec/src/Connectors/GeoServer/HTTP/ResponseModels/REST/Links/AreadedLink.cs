/*
 * A named link extended with a workspace string, which has no explicit JSON property name.
 */
namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

public class AreadedLink : GeoLink
{
    public string Workspace { get; set; }   
}
