/*
 * Flags for where a conditional format applies, mirroring ConditionalFormatTargets; ValuesAndTotal
 * is 3.
 */
using System;

namespace ZaldeTec.Core.Enums.External
{
	[Flags]
	public enum ExternalConditionalFormatTargets
	{
		Values = 1 << 0,
		Total = 1 << 1,
		ValuesAndTotal = Values | Total,
	}
}
