/*
 * Same shape as DataSetGraphEdge, but it also carries each side's field data type, so join column
 * types travel with the edge.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetTreeEdge
{
	public int LeftDataSetId { get; set; }
	public int LeftFieldId { get; set; }
	public DataSetFieldDataType LeftFieldDataType { get; set; }
	public int RightFieldId { get; set; }
	public int RightDataSetId { get; set; }
	public DataSetFieldDataType RightFieldDataType { get; set; }
	public ModelRelationshipType ModelRelationshipType { get; set; }
}
