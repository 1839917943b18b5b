/*
 * Value-equality IGraph record with Graph defaulting to GraphType.image.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record ImageGraph(GraphType Graph = GraphType.image) : IGraph;
