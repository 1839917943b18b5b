/*
 * One WMS layer element with a title and a name; child Layer elements fill Layers, so layers nest
 * recursively to any depth.
 */
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;

public sealed class Layer
{
    [XmlElement(ElementName = "Title")]
    public string Title { get; set; }

    [XmlElement(ElementName = "Name")]
    public string Name { get; set; }

    [XmlElement(ElementName = "Layer")]
    public List<Layer> Layers { get; set; }
}
