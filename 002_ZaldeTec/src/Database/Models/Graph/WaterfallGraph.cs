/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.waterfall when
 * omitted.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record WaterfallGraph(GraphType Graph = GraphType.waterfall) : IGraph
    {
    }
}
