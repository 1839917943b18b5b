/*
 * Carries one integer rounding level for a date-operation expression and returns an independent
 * copy of it through DeepCopy.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties
{
	public record struct EndToDateUtcExpressionProperties(int Level) : IDateOperationExpressionProperties
	{
		/// <summary>
		/// Identifier of the option to round to.
		/// </summary>
		public int Level { get; set; } = Level;
		
		/// <inheritdoc />
		public IBaseExpressionProperties DeepCopy()
		{
			// Level is the only state, so a new value built from it is a complete copy.
			var result = new EndToDateUtcExpressionProperties(Level);
			return result;
		}
    }
}
