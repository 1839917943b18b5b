/*
 * IGraph record whose Graph parameter defaults to GraphType.heatmap when omitted.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record HeatMapGraph(GraphType Graph = GraphType.heatmap) : IGraph;
}
