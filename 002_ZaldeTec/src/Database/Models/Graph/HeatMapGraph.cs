/*
 * IGraph record whose Graph defaults to heatmap; callers may pass another value.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record HeatMapGraph(GraphType Graph = GraphType.heatmap) : IGraph;
