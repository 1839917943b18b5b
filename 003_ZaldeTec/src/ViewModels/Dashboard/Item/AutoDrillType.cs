/*
 * Four auto drill choices. Columns, not none, is the default zero value.
 */
namespace ZaldeTec.ViewModels.Dashboard.Item;

public enum AutoDrillType
{
    columns,
    rows,
    all,
    none
}
