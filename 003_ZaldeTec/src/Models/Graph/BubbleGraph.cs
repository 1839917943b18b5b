/*
 * Positional record implementing IGraph, whose Graph value defaults to GraphType.bubble.
 */
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

public record BubbleGraph(GraphType Graph = GraphType.bubble) : IGraph;
