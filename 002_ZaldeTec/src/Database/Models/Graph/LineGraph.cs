/*
 * Implements IGraph as a record whose Graph value defaults to line.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record LineGraph(GraphType Graph = GraphType.line) : IGraph;
