/*
 * Top layer element under Capability: its title plus the child Layer elements that WmsWebService
 * turns into graph roots.
 */
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;

public sealed class LayersInformation
{
    [XmlElement(ElementName = "Title")]
    public string Title { get; set; }

    [XmlElement(ElementName = "Layer")]
    public List<Layer> Layers { get; set; }
}
