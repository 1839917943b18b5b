/*
 * Graph node for one data set, holding its fields and the edges that touch it. Both lists start
 * empty.
 */
namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetGraphNode
{
	public DataSetGraphNode()
	{
		Fields = new List<DataSetFieldGraphData>();
		AdjacentEdges = new List<DataSetGraphEdge>();
	}

	public int DataSetId { get; set; }

	public List<DataSetFieldGraphData> Fields { get; set; }

	public List<DataSetGraphEdge> AdjacentEdges { get; set; }
}
