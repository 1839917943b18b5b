/*
 * Tree node for one data set and its adjacent edges, which start empty.
 */
namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetTreeNode
{
	public DataSetTreeNode()
	{
		AdjacentEdges = new List<DataSetTreeEdge>();
	}

	public int DataSetId { get; set; }

	public List<DataSetTreeEdge> AdjacentEdges { get; set; }
}
