/*
 * Scope of a filter: whole application (0) or single dashboard item (1).
 */
namespace ZaldeTec.Core.Enums
{
    public enum FilterCategory
    {
        Application,
        DashboardItem
    }
}
