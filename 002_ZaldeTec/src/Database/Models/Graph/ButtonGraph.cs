/*
 * Sealed positional record implementing IGraph, with Graph defaulting to GraphType.button; it
 * cannot be subclassed.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph
{
    public sealed record ButtonGraph(GraphType Graph = GraphType.button) : IGraph
    {
    }
}
