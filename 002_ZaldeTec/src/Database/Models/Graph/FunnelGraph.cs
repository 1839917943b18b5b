/*
 * IGraph record whose Graph defaults to funnel unless another is passed.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record FunnelGraph(GraphType Graph = GraphType.funnel) : IGraph;
