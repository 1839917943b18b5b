/*
 * Sealed IGraph record with Graph defaulting to GraphType.button, so it cannot be subclassed.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public sealed record ButtonGraph(GraphType Graph = GraphType.button) : IGraph;
