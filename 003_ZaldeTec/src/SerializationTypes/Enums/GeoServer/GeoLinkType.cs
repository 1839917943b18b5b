/*
 * GeoServer link kinds with lowercase names and values 1 to 3.
 */
namespace ZaldeTec.SerializationTypes.Enums.GeoServer;

public enum GeoLinkType
{
    layer = 1,
    layerGroup = 2,
    style = 3,
}
