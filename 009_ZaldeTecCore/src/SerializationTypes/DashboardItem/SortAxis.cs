/*
 * Lower-case axis names x and y, with values 0 and 1.
 */
namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

public enum SortAxis
{
    x = 0,
    y = 1
}
