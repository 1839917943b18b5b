/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.kpi when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record KpiGraph(GraphType Graph = GraphType.kpi) : IGraph
    {
    }
}
