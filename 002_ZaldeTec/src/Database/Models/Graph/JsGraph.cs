/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.js when
 * omitted.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record JsGraph(GraphType Graph = GraphType.js) : IGraph
    {
    }
}
