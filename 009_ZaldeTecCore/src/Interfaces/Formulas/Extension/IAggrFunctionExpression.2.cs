/*
 * Settable list of group-by fields for an aggregate function expression.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IAggrFunctionExpression
{
    List<AggrGroupByField> AggrGroupByFields { get; set; }
}
