/*
 * IGraph record whose Graph value defaults to GraphType.waterfall, though callers may override it.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record WaterfallGraph(GraphType Graph = GraphType.waterfall) : IGraph;
