/*
 * IGraph record tagged by default with GraphType.filter and compared by value.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record FilterGraph(GraphType Graph = GraphType.filter) : IGraph;
