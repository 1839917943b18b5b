using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// The GetFieldSelected function tests whether a field has data selected.
/// </summary>
/// <param name="Level"></param>
/// <param name="AliasExpression"></param>
/// <param name="Field"></param>
/// <param name="DataSet"></param>
/// <param name="Separator"></param>
/// <param name="MaxValues"></param>
/// <param name="UId"></param>
/// <param name="DataSetField"></param>
public record struct GetFieldSelectedExpressionProperties(
    int Level,
    string? AliasExpression,
    string? Field,
    string? DataSet,
    string? Separator,
    int MaxValues,
    ulong UId,
    DataSetFieldDTO DataSetField)
    : IGetFieldSelectionExpressionProperties, IAliasableExpression, IEntityExpression, IUIdExpression
{
    /// <summary>
    /// The members are passed in declaration order. Swapping two of the string arguments would
    /// still compile. DataSetField is handed over as it stands and is not cloned here.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new GetFieldSelectedExpressionProperties(Level, AliasExpression, Field, DataSet, Separator, MaxValues, UId, DataSetField);
}
