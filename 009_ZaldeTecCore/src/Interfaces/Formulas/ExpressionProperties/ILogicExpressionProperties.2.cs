/*
 * Logic expression properties carrying the operator as a string; copies come back as
 * IBaseExpressionProperties.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ILogicExpressionProperties : IBaseExpressionProperties, ICloneable<IBaseExpressionProperties>
{
    public string Operator { get; }

}
