/*
 * Bit flags for where a conditional format applies; ValuesAndTotal is 3, with both bits set.
 */
using System;

namespace ZaldeTec.Core.Enums.DataConfigsAdditional
{
	[Flags]
	public enum ConditionalFormatTargets
	{
		Values = 1 << 0,
		Total = 1 << 1,
		ValuesAndTotal = Values | Total,
	}
}
