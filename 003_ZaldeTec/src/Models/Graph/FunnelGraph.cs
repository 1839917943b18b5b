/*
 * Positional record implementing IGraph, with Graph defaulting to GraphType.funnel.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record FunnelGraph(GraphType Graph = GraphType.funnel) : IGraph;
}
