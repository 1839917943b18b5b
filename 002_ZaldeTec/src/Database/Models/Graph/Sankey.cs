/*
 * IGraph record whose Graph defaults to sankey; callers may pass another value.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record Sankey(GraphType Graph = GraphType.sankey) : IGraph;
