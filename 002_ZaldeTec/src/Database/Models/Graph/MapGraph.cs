/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.map when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record MapGraph(GraphType Graph = GraphType.map) : IGraph
    {
    }
}
