/*
 * Positional record that implements both IGraph and ISpecialGraph, with Graph defaulting to
 * GraphType.process_graph.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record ProcessGraph(GraphType Graph = GraphType.process_graph) : IGraph, ISpecialGraph    {
    }
}
