using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    /// <summary>
    ///     Representing a left() expression in a formula
    /// </summary>
    /// <param name="level">
    ///     Defines the level from the root to the current element
    /// </param>
    public record struct StartLeftExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        /// <summary>
        /// Computed, so ToString prints it but Equals compares only Level.
        /// </summary>
        public FunctionType FunctionType => FunctionType.Left;

        public IBaseExpressionProperties DeepCopy()
        {
            // Level is all the state, so this is a full, boxed copy.
            return new StartLeftExpressionProperties(Level);
        }
    }
}
