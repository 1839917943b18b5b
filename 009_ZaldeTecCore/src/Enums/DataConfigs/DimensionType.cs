using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigs;

/// <summary>
/// Description gives lowercase keys such as from and to, and the other members have none.
/// </summary>
public enum DimensionType
{
	Categories = 0,
	
	Series = 1,
	
	Columns = 2,
	
	Rows = 3,
	
	Longitudes = 4,
	
	Latitudes = 5,
	
	Labels = 6,
	
	[Description("from")]
	NodeFrom = 7,
	
	[Description("to")]
	NodeTo = 8,
	
	Duration = 9,
	
	[Description("categories_x")]
	CategoriesX = 10,
	
	[Description("categories_y")]
	CategoriesY = 11,

	/// <summary>
	/// A dimension shown through a drill (the drilled field of an applied drill)
	/// </summary>
	Drill = 12
}
