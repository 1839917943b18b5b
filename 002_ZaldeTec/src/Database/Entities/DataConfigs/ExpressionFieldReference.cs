/*
 * Joins an Expression to one DataSetField it refers to, using both foreign keys.
 */
namespace ZaldeTec.Database.Entities.DataConfigs;

public class ExpressionFieldReference
{
	public int Id { get; set; }
	
	public int ExpressionId { get; set; }
	public Expression Expression { get; set; }
	
	public int DataSetFieldId { get; set; }
	public DataSetField DataSetField { get; set; }
}
