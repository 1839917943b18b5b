/*
 * IGraph record whose Graph parameter defaults to GraphType.treemap when omitted.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record TreemapGraph(GraphType Graph = GraphType.treemap) : IGraph;
}
