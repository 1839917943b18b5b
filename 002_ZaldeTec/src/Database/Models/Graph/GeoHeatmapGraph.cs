/*
 * IGraph record with Graph defaulting to geoheatmap; the constructor can override it.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record GeoHeatmapGraph(GraphType Graph = GraphType.geoheatmap) : IGraph;
