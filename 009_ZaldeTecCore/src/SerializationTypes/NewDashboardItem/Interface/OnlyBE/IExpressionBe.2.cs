/*
 * Back-end-only expression data for an item: field ids, parsed expressions, the original formula
 * and a deleted flag.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface.OnlyBE;

public interface IExpressionBe
{
    int[] FieldIds { get; set; }
    List<IBaseExpressionProperties> FormulaExpressionPropertiesList { get; set; }
    string OriginalFormula { get; set; }
    bool IsDeleted { get; set; }
}
