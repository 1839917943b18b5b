/*
 * IGraph record with Graph defaulting to text unless another is passed.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record TextGraph(GraphType Graph = GraphType.text) : IGraph;
