/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.image when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record ImageGraph(GraphType Graph = GraphType.image) : IGraph
    {
    }
}
