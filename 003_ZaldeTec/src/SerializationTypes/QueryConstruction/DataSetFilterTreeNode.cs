/*
 * Filter-tree node that refers to its parent and children by data-set id rather than by object,
 * and carries its own filter items. Both lists start empty.
 */
namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetFilterTreeNode
{
	public DataSetFilterTreeNode()
	{
		ChildDataSetIds = new List<int>();
		QueryFilterItems = new List<QueryFilterItem>();
	}

	public int DataSetId { get; set; }

	public int Level { get; set; }
	
	public int? ParentDataSetId { get; set; }

	public List<int> ChildDataSetIds { get; set; }

	public List<QueryFilterItem> QueryFilterItems { get; set; }
}
