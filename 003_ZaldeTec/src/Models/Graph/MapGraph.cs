/*
 * IGraph record with an optional Graph parameter defaulting to GraphType.map.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record MapGraph(GraphType Graph = GraphType.map) : IGraph;
