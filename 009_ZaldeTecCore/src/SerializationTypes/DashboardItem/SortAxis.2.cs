/*
 * Chart axis to sort on, with lowercase x and y members.
 */
namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

public enum SortAxis
{
    x,
    y
}
