/*
 * External counterpart of ConfigValueType, numbered 0 to 4, with no calculation member.
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalConfigValueType
{
	field = 0,
	
	formula = 1,
	
	filter = 2,
	
	sort = 3,
	
	top = 4,
}
