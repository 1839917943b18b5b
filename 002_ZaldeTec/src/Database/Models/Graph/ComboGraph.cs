/*
 * Positional record implementing IGraph whose Graph property defaults to GraphType.combo when no
 * argument is given.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public record ComboGraph(GraphType Graph = GraphType.combo) : IGraph
    {
    }
}
