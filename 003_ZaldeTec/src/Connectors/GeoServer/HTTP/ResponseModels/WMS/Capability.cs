/*
 * Capability section of a WMS capabilities document; its Layer element maps to LayersInformation,
 * the root of the layer tree.
 */
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;

public sealed class Capability
{
    [XmlElement(ElementName = "Layer")]
    public LayersInformation LayersInformation { get; set; }
}
