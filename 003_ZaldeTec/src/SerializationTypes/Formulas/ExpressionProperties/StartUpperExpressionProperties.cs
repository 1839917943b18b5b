/*
 * Describes a formula element for the Upper function, with Level as its only stored value and
 * Upper as its fixed FunctionType.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartUpperExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.Upper;

        /// <summary>
        /// New boxed copy; changing its Level leaves this one untouched.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return new StartUpperExpressionProperties(Level);
        }
    }
}
