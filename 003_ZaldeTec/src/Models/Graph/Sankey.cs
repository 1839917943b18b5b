/*
 * IGraph record whose Graph parameter defaults to GraphType.sankey when omitted.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record Sankey(GraphType Graph = GraphType.sankey) : IGraph;
}
