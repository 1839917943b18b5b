/*
 * Holds a formula string value with its Level, as a type distinct from StringExpressionProperties
 * though its members match.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StringSpecialCharactersExpressionProperties(int Level, string Expression)
        : IStringExpressionProperties
    {
        public int Level { get; set; } = Level;

        public string Expression { get; set; } = Expression;

        /// <summary>
        /// Both copies share one immutable string, so setting Expression on either leaves the other
        /// unchanged.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return this with { Expression = Expression };
        }
    }
}
