/*
 * External form of DataSourceCategory, without its Expression member; Unspecified is 0.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External;

public enum ExternalDataSourceCategory
{
	Unspecified = 0,
	
	[Description("Databases")]
	DB = 1,

	[Description("Files")]
	File,

	DWH,
	
	API,

	Folder
}
