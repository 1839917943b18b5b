/*
 * Sort direction with the same values as ConfigSortType: Asc is 0, Desc is 1.
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalConfigSortType
{
	Asc = 0,
	
	Desc = 1
}
