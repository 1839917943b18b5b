using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    /// <summary>
    ///     Representing a string expression in a formula: "foobar"
    /// </summary>
    /// <param name="level">
    ///     Defines the level from the root to the current element
    /// </param>
    /// <param name="expression">
    ///     The value of the string
    /// </param>
    public record struct StringExpressionProperties(int Level, string Expression)
        : IStringExpressionProperties
    {
        /// <summary>
        /// A default instance has Level 0 and a null Expression.
        /// </summary>
        public int Level { get; set; } = Level;

        public string Expression { get; set; } = Expression;

        public IBaseExpressionProperties DeepCopy()
        {
            // Copies the struct and shares the string, which is immutable, so the copy cannot
            // change the original.
            return this with { Expression = Expression };
        }
    }
}
