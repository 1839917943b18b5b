/*
 * Positional record implementing IGraph, whose Graph value defaults to GraphType.boxPlot.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Graph;

namespace ZaldeTec.Models.Graph;

public record BoxPotGraph(GraphType Graph = GraphType.boxPlot) : IGraph;
