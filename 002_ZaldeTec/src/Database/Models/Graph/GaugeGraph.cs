/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.gauge when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record GaugeGraph(GraphType Graph = GraphType.gauge) : IGraph
    {
    }
}
