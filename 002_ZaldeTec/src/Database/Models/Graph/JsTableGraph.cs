/*
 * IGraph record whose Graph defaults to jsTable unless another is passed.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record JsTableGraph(GraphType Graph = GraphType.jsTable) : IGraph;
