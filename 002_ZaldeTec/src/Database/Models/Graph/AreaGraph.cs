/*
 * Implements IGraph as a record whose Graph value defaults to area.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record AreaGraph(GraphType Graph = GraphType.area) : IGraph;
