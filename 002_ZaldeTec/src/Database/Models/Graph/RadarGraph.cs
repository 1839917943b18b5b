/*
 * IGraph record with Graph defaulting to radar; the constructor can override it.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record RadarGraph(GraphType Graph = GraphType.radar) : IGraph;
