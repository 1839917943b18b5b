/*
 * Describes a formula element for the Right function, storing only Level; its FunctionType is
 * fixed as Right.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartRightExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        /// <summary>
        /// Settable after construction, and record equality compares instances by this value.
        /// </summary>
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.Right;

        public IBaseExpressionProperties DeepCopy()
        {
            return new StartRightExpressionProperties(Level);
        }
    }
}
