/*
 * Implements IGraph as a record whose Graph value defaults to column.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record ColumnGraph(GraphType Graph = GraphType.column) : IGraph;
