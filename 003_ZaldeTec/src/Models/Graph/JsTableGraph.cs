/*
 * Positional record implementing IGraph, with Graph defaulting to GraphType.jsTable.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record JsTableGraph(GraphType Graph = GraphType.jsTable) : IGraph;
}
