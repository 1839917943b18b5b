/*
 * Maps the Name element of the Service section in a WMS capabilities document.
 */
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;

public sealed class WebService
{
    [XmlElement(ElementName = "Name")]
    public string Name { get; set; }
}
