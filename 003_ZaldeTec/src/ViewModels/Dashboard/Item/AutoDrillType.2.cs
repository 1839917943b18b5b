/*
 * Chooses which axes auto drill applies to: columns, rows, all or none.
 */
namespace ZaldeTec.ViewModels.Dashboard.Item;

public enum AutoDrillType
{
    columns,
    rows,
    all,
    none
}
