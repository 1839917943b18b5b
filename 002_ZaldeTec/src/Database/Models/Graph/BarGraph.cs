/*
 * Implements IGraph as a record whose Graph value defaults to bar.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record BarGraph(GraphType Graph = GraphType.bar) : IGraph;
