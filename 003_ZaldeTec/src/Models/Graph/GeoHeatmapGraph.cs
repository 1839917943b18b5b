/*
 * IGraph record whose optional Graph argument defaults to GraphType.geoheatmap.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record GeoHeatmapGraph(GraphType Graph = GraphType.geoheatmap) : IGraph;
