using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

/// <summary>
/// Constructing with no arguments gives GraphType.boxPlot; an explicit argument replaces that
/// marker.
/// </summary>
public record BoxPotGraph(GraphType Graph = GraphType.boxPlot) : IGraph;
