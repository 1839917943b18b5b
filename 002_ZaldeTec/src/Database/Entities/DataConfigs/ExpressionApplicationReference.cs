/*
 * Links one Expression to one Application by foreign keys and adds an IsVariable flag.
 */
namespace ZaldeTec.Database.Entities.DataConfigs;

public class ExpressionApplicationReference
{
	public int Id { get; set; }
	
	public int ApplicationId { get; set; }
	public Application Application { get; set; }
	
	public int ExpressionId { get; set; }
	public Expression Expression { get; set; }
	
	public bool IsVariable { get; set; }
}
