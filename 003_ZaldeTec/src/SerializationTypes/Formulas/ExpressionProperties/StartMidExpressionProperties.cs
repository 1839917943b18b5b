/*
 * Describes a formula element for the Mid function; the only stored state is Level, while
 * FunctionType.Mid is fixed by the type.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartMidExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.Mid;

        /// <summary>
        /// Returns a new boxed instance, independent of this one.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return new StartMidExpressionProperties(Level);
        }
    }
}
