using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas;

/// <summary>
/// What parsing a formula gives: the expression properties its syntax tree holds, and the data
/// type of its result.
/// </summary>
public sealed class ExpressionList
{
    public List<IBaseExpressionProperties> Values { get; set; } = new();

    public DataSetFieldDataType? DataType { get; set; }
}
