/*
 * Implements IGraph as a record whose Graph value defaults to pie.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record PieGraph(GraphType Graph = GraphType.pie) : IGraph;
