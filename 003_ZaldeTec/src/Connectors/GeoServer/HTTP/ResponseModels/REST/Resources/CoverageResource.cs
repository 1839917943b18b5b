/*
 * Coverage variant of Resource that adds no members; it is the type bound under the "coverage"
 * property.
 */
namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;

public class CoverageResource : Resource
{
}
