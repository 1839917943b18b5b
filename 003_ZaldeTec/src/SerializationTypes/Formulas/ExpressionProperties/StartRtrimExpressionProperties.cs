/*
 * Describes a formula element for the RTrim function, storing only Level; FunctionType always
 * reports RTrim.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
    public record struct StartRtrimExpressionProperties(int Level) : IStringOperationExpressionProperties
    {
        public int Level { get; set; } = Level;

        public FunctionType FunctionType => FunctionType.RTrim;

        /// <summary>
        /// Copying Level alone gives an equal instance, since it is the only state.
        /// </summary>
        public IBaseExpressionProperties DeepCopy()
        {
            return new StartRtrimExpressionProperties(Level);
        }
    }
}
