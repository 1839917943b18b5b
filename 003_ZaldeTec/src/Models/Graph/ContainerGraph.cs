/*
 * IGraph record whose Graph property defaults to GraphType.container when omitted.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record ContainerGraph(GraphType Graph = GraphType.container) : IGraph;
