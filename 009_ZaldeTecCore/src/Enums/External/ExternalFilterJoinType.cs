/*
 * Combines filters with And (0) or Or (1); each Description repeats the member name.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External;

public enum ExternalFilterJoinType
{
	[Description("And")]
	And,
	
	[Description("Or")]
	Or
}
