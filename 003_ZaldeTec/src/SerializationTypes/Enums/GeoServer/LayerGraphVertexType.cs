/*
 * Vertex kinds in a layer graph: layer is 1, group 2.
 */
namespace ZaldeTec.SerializationTypes.Enums.GeoServer;

public enum LayerGraphVertexType
{
    layer = 1,
    group = 2
}
