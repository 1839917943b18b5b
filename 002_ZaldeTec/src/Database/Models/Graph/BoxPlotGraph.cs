/*
 * IGraph record whose Graph defaults to boxPlot; callers may pass another value.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record BoxPlotGraph(GraphType Graph = GraphType.boxPlot) : IGraph;
