/*
 * Sort direction of a configuration entry: ascending is 0, descending is 1.
 */
namespace ZaldeTec.Core.Enums;

public enum ConfigSortType
{
	Asc = 0,
	
	Desc = 1
}
