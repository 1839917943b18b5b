/*
 * Two record structs of identical shape each hold a level and a list of AggrGroupByField items.
 * Each DeepCopy copies the struct by value and rebuilds the list from each item's own DeepCopy.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartAggrGardeBexExpressionProperties(
	int Level,
	List<AggrGroupByField> AggrGroupByFields
) : IAggrFunctionExpressionProperties
{
	/// <summary>
	/// Select throws on a null list, as in a default-constructed struct, so AggrGroupByFields must
	/// be set before copying.
	/// </summary>
	public IBaseExpressionProperties DeepCopy() =>
		this with {AggrGroupByFields = AggrGroupByFields.Select(x => x.DeepCopy()).ToList()};
}

public record struct EndAggrGardeBexExpressionProperties(
	int Level,
	List<AggrGroupByField> AggrGroupByFields
) : IAggrFunctionExpressionProperties
{
	public IBaseExpressionProperties DeepCopy() =>
		this with {AggrGroupByFields = AggrGroupByFields.Select(x => x.DeepCopy()).ToList()};
}
