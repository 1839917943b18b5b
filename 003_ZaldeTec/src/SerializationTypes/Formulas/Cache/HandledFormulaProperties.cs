/*
 * Keeps a detached snapshot of a data item's formula settings and writes fresh copies back into
 * any DataConfigItemProperties through Fill. Both the constructor and Fill copy the field-id array
 * and build a new expression list from each expression's DeepCopy, so the snapshot and the item
 * never share that array or list. One snapshot can fill many items.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Formulas.Cache;

public sealed class HandledFormulaProperties
{
    public HandledFormulaProperties(DataConfigItemProperties dataProperties)
    {
        IsSqlMode = dataProperties.IsSqlMode;
        FieldIds = dataProperties.FieldIds?.ToArray();
        Formula = dataProperties.Formula;
        DataType = dataProperties.DataType;
        FormulaExpressionPropertiesList = DeepCopyFormulaExpressionProperties(dataProperties.FormulaExpressionPropertiesList);
    }
    
    public bool? IsSqlMode { get; init; }

    public int[]? FieldIds { get; init; }
    
    public string Formula { get; init; }
    
    public DataSetFieldDataType? DataType { get; init; }
    
    public List<IBaseExpressionProperties>? FormulaExpressionPropertiesList { get; init; }

    public void Fill(DataConfigItemProperties properties)
    {
        properties.IsSqlMode = IsSqlMode;
        properties.Formula = Formula;
        properties.FieldIds = FieldIds?.ToArray();
        properties.DataType = DataType;
        properties.FormulaExpressionPropertiesList = DeepCopyFormulaExpressionProperties(FormulaExpressionPropertiesList);
    }
    
    /// <summary>
    /// A null source yields an empty list, not null, so after a round trip
    /// FormulaExpressionPropertiesList is never null even if it started out null.
    /// </summary>
    private static List<IBaseExpressionProperties> DeepCopyFormulaExpressionProperties(
        IEnumerable<IBaseExpressionProperties>? formulaExpressionPropertiesList) =>
        formulaExpressionPropertiesList?.Select(expressionProperties => expressionProperties.DeepCopy()).ToList() ?? [];
}
