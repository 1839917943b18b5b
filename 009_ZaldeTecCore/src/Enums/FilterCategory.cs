/*
 * Places a filter at application level (0) or on a dashboard item (1).
 */
namespace ZaldeTec.Core.Enums;

public enum FilterCategory
{
    Application,
    
    DashboardItem
}
