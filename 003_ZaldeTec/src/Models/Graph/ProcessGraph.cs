/*
 * Record implementing both IGraph and ISpecialGraph, with Graph defaulting to
 * GraphType.process_graph.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record ProcessGraph(GraphType Graph = GraphType.process_graph) : IGraph, ISpecialGraph;
