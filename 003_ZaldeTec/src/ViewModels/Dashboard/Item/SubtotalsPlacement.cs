/*
 * Three subtotal placements, with right as the default zero value.
 */
namespace ZaldeTec.ViewModels.Dashboard.Item;

public enum SubtotalsPlacement
{
    right,
    left,
    disabled
}
