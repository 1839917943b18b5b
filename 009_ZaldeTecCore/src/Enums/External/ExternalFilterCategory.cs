/*
 * Tells whether a filter belongs to the application (0) or to a dashboard item (1).
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalFilterCategory
{
	Application,
	
	DashboardItem
}
