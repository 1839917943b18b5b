/*
 * IGraph record with Graph defaulting to geomap; the constructor can override it.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

public record GeoMapGraph(GraphType Graph = GraphType.geomap) : IGraph;
