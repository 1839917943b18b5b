/*
 * Positional record implementing IGraph, with Graph defaulting to GraphType.variableControl.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph
{
    public record VariableControlGraph(GraphType Graph = GraphType.variableControl)
        : IGraph;
}
