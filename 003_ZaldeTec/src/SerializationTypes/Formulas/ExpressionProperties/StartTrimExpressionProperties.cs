/*
 * Describes a formula element for the Trim function; it stores only Level, and FunctionType always
 * returns Trim.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartTrimExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.Trim;

        /// <summary>
        /// Returns a new instance with the same Level, boxed as the interface type.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return new StartTrimExpressionProperties(Level);
        }
    }
}
