using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// The GetSelectedCount function returns a value that is equal to the number of elements that are selected.
/// </summary>
/// <param name="Level"></param>
/// <param name="Field"></param>
/// <param name="DataSet"></param>
/// <param name="UId"></param>
/// <param name="DataSetField"></param>
/// <param name="AliasExpression"></param>
public record struct GetSelectedCountExpressionProperties(
    int Level,
    string? AliasExpression,
    string? Field,
    string? DataSet,
    ulong UId,
    DataSetFieldDTO DataSetField) : IGetSelectedCountExpressionProperties, IAliasableExpression, IEntityExpression, IUIdExpression
{
    public IBaseExpressionProperties DeepCopy()
    {
        // The with expression copies every field, AliasExpression included even though it is not
        // listed. The listed members are given their current values, and DataSetField is not
        // cloned here.
        return this with
        {
            Level = Level,
            Field = Field,
            DataSet = DataSet,
            UId = UId,
            DataSetField = DataSetField,
        };
    }
}
