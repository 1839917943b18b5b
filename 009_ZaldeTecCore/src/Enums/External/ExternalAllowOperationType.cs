/*
 * Names the operations a caller may be allowed, each with a one-letter code in its Description.
 * ChangeOwner is marked Obsolete and is kept only for backward compatibility.
 */
using System;
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External
{
	public enum ExternalAllowOperationType
	{
		[Description("R")]
		Read = 1,

		[Description("C")]
		Create = 2,

		[Description("U")]
		Update = 3,

		[Description("D")]
		Delete = 4,

		[Description("E")]
		Export = 5,

		[Description("T")]
		Duplicate = 6,

		[Description("P")]
		Publish = 7,

		[Obsolete("Операция смены владельца устарела и оставлена только для обратной совместимости."), Description("O")]
		ChangeOwner = 8,

		[Description("A")]
		ExportData = 9
	}
}
