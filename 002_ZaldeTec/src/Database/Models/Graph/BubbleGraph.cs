/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.bubble when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record BubbleGraph(GraphType Graph = GraphType.bubble) : IGraph
    {
    }
}
