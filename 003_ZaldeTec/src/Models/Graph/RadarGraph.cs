/*
 * Positional record implementing IGraph, with Graph defaulting to GraphType.radar.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record RadarGraph(GraphType Graph = GraphType.radar) : IGraph;
