/*
 * Separates shared dashboards (0, the default value) from custom ones (1).
 */
namespace ZaldeTec.Database.Models.Enums;

public enum DashboardType
{
    Shared = 0,
    Custom = 1,
}
