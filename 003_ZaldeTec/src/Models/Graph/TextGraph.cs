/*
 * Positional record implementing IGraph, with Graph defaulting to GraphType.text.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record TextGraph(GraphType Graph = GraphType.text) : IGraph;
}
