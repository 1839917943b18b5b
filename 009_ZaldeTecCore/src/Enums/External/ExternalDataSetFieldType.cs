/*
 * External form of DataSetFieldType: Column is 1 and Function is 2.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums.External
{
	public enum ExternalDataSetFieldType
	{
		[Display(Name = "Column")]
		Column = 1,

		[Display(Name = "Function")]
		Function
	}
}
