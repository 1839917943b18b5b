/*
 * Holds a FluentValidation validator for measure-formula data-config items, which declares no
 * rules, and an equality comparer for those items. The comparer treats two items as equal when
 * their five key fields match.
 */
using FluentValidation;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public sealed class MeasureFormulaDataConfigItemPropertiesValidator : AbstractValidator<MeasureFormulaDataConfigItemProperties>
{
    public MeasureFormulaDataConfigItemPropertiesValidator() { }
}

/// <summary>
/// Compares Id, Formula, IsSqlMode, Title and DashboardItemFieldId, and the hash uses the same five
/// fields.
/// </summary>
public class MeasureFormulaDataConfigItemPropertiesComparer : IEqualityComparer<MeasureFormulaDataConfigItemProperties>
{
    public bool Equals(MeasureFormulaDataConfigItemProperties x, MeasureFormulaDataConfigItemProperties y)
    {
        // Returns false if either argument is null, including when both are null; string.Equals
        // compares Formula and Title ordinally and case-sensitively.
        return x != null && y != null
                         && x.Id == y.Id && string.Equals(x.Formula, y.Formula) &&
                         x.IsSqlMode == y.IsSqlMode && string.Equals(x.Title, y.Title)
                         && x.DashboardItemFieldId == y.DashboardItemFieldId;
    }

    /// <summary>
    /// Combining exactly the fields used by Equals guarantees that equal items produce equal hash
    /// codes.
    /// </summary>
    public int GetHashCode(MeasureFormulaDataConfigItemProperties obj)
    {
        return HashCode.Combine(obj.Id, obj.Formula, obj.IsSqlMode, obj.Title, obj.DashboardItemFieldId);
    }
}
