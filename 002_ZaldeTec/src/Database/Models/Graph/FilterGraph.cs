/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.filter when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record FilterGraph(GraphType Graph = GraphType.filter) : IGraph
    {
    }
}
