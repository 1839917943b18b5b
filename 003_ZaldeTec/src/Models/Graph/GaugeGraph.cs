/*
 * Record implementing IGraph, with Graph defaulting to GraphType.gauge at construction.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record GaugeGraph(GraphType Graph = GraphType.gauge) : IGraph;
