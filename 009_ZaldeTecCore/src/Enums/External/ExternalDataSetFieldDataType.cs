/*
 * External counterpart of DataSetFieldDataType, with the same names and numbers from String at 1
 * to IndexColumn at 8. It has no Geography member.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums.External
{
	public enum ExternalDataSetFieldDataType
	{
		[Display(Name = "String")]
		String = 1,

		[Display(Name = "Numeric")]
		Numeric = 2,

		[Display(Name = "DateTime")]
		DateTime,

		[Display(Name = "Date")]
		Date,

		[Display(Name = "Time")]
		Time,

		[Display(Name = "Decimal")]
		Decimal,

		[Display(Name = "Boolean")]
		Boolean,

		[Display(Name = "IndexColumn")]
		IndexColumn,
	}
}
