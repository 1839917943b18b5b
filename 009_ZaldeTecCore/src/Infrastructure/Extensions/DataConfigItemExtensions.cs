/*
 * Two checks for whether a dashboard data config item is a formula: IsFormula reads the item's own
 * Type, and IsDecoratedFormula reads the Type on its Properties. Both return false for a null
 * item, and the second also returns false for null Properties.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class DataConfigItemExtensions
{
    public static bool IsFormula(this DataConfigItem item)
    {
        if (item is null) return false;

        return item.Type == ConfigValueType.formula;
    }

    public static bool IsDecoratedFormula(this DataConfigItem item)
    {
        return item?.Properties?.Type is ConfigValueType.formula;
    }
}
