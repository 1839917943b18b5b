using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    /// <summary>
    ///     Representing a lower_str() expression in a formula
    /// </summary>
    /// <param name="level">
    ///     Defines the level from the root to the current element
    /// </param>
    public record struct StartLowerExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        /// <summary>
        /// Not stored, so it plays no part in equality or hashing, though ToString prints it.
        /// </summary>
        public FunctionType FunctionType => FunctionType.Lower;

        public IBaseExpressionProperties DeepCopy()
        {
            // Complete copy because Level is the only field.
            return new StartLowerExpressionProperties(Level);
        }
    }
}
