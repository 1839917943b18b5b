/*
 * Places subtotals on the right or the left, or disables them.
 */
namespace ZaldeTec.ViewModels.Dashboard.Item;

public enum SubtotalsPlacement
{
    right,
    left,
    disabled,
}
