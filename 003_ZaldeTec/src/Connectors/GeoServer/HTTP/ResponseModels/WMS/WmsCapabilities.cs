/*
 * Root of a WMS capabilities document, matched by the WMS_Capabilities element in the WMS XML
 * namespace; it exposes the Service and Capability sections.
 */
using System.Xml.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.WMS;

[XmlRoot(Namespace = "http://www.opengis.net/wms", ElementName = "WMS_Capabilities")]
public class WmsCapabilities
{
    [XmlElement(ElementName = "Service")]
    public WebService WebService { get; set; }

    [XmlElement(ElementName = "Capability")]
    public Capability Capability { get; set; }
}
