/*
 * IGraph record with Graph defaulting to variableControl; callers may pass another value.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record VariableControlGraph(GraphType Graph = GraphType.variableControl) : IGraph;
