/*
 * Aggregate value expression: Expression text inherited from IValueExpression, the entity fields
 * it reads, its function type and an AggregateExpression object.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.GardeBex;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IAggregateValueExpression : IValueExpression
{
    IEnumerable<DataSetFieldDTO> EntityFields { get; set; }
    AggregateFunctionType AggregateFunctionType { get; set; }
    AggregateExpression AggregateExpression { get; }
}
