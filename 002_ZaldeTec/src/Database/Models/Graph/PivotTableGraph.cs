/*
 * Implements IGraph as a record whose Graph value defaults to pivot_table.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record PivotTableGraph(GraphType Graph = GraphType.pivot_table) : IGraph;
