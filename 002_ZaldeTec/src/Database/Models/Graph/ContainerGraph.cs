/*
 * Positional record implementing IGraph whose Graph defaults to GraphType.container; two instances
 * with equal Graph values compare equal.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record ContainerGraph(GraphType Graph = GraphType.container) : IGraph
    {
    }
}
