/*
 * IGraph record whose Graph tag is GraphType.js unless another is passed.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record JsGraph(GraphType Graph = GraphType.js) : IGraph;
