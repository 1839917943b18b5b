/*
 * Describes a formula element for the LTrim function, holding only its Level, while FunctionType
 * always reports LTrim.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartLtrimExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.LTrim;

        /// <summary>
        /// Copies only Level, the sole stored state, into a new boxed instance.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return new StartLtrimExpressionProperties(Level);
        }
    }
}
