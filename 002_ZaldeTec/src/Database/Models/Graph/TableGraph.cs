/*
 * Implements IGraph as a record whose Graph value defaults to table.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record TableGraph(GraphType Graph = GraphType.table) : IGraph;
