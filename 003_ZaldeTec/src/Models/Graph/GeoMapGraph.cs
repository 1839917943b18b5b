/*
 * IGraph record whose Graph parameter defaults to GraphType.geomap when omitted.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record GeoMapGraph(GraphType Graph = GraphType.geomap) : IGraph;
}
