/*
 * Join kinds numbered 0 to 3, each mapped by its Description to the upper-case SQL join keyword.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External;

public enum ExternalDataSetJoinType
{
	[Description("LEFT")]
	left = 0,
	
	[Description("RIGHT")]
	right = 1,
	
	[Description("INNER")]
	inner = 2,
	
	[Description("FULL")]
	full = 3
}
