/*
 * IGraph record whose Graph defaults to treemap; the constructor can override it.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record TreemapGraph(GraphType Graph = GraphType.treemap) : IGraph;
