/*
 * Links a parent Expression to a child Expression, holding both as foreign keys.
 */
namespace ZaldeTec.Database.Entities.DataConfigs;

public class NestedExpressionReference
{
	public int Id { get; set; }

	public int ParentId { get; set; }
	public Expression Parent { get; set; }
	
	public int ChildId { get; set; }
	public Expression Child { get; set; }
}
