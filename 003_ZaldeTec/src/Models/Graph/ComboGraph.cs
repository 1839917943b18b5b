/*
 * IGraph record carrying a Graph tag that defaults to GraphType.combo.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record ComboGraph(GraphType Graph = GraphType.combo) : IGraph;
