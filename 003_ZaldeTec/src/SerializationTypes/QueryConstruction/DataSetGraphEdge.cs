/*
 * Graph edge joining a left and a right data set through one field on each side, with their
 * relationship type.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetGraphEdge
{
	public int LeftDataSetId { get; set; }
	public int LeftFieldId { get; set; }
	public int RightFieldId { get; set; }
	public int RightDataSetId { get; set; }
	public ModelRelationshipType ModelRelationshipType { get; set; }
}
