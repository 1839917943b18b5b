/*
 * Lists the measure roles of a data configuration. Description attributes give snake_case names
 * for the axis, range, target, line and bar roles; Values, Sizes and System have none.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigs;

public enum MeasureType
{
	Values = 0,
	
	[Description("values_x")]
	ValuesX = 1,
	
	[Description("values_y")]
	ValuesY = 2,
	
	[Description("values_min")]
	ValuesMin = 3,
	
	[Description("values_max")]
	ValuesMax = 4,
	
	[Description("values_target")]
	ValuesTarget = 5,
	
	[Description("values_line")]
	ValuesLine = 6,
	
	[Description("values_bar")]
	ValuesBar = 7,
	
	Sizes = 8,
	
	System = 9
}
