/*
 * Holds one integer Level as date-operation expression properties; DeepCopy produces an
 * independent copy.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct EndToDateTimeUtcExpressionProperties(int Level) : IDateOperationExpressionProperties
    {
        /// <summary>
        /// Level is the only field, so rebuilding from it copies the entire state.
        /// </summary>
        public IBaseExpressionProperties DeepCopy() => new EndToDateTimeUtcExpressionProperties(Level);
    }
}
