/*
 * Value expression that adds a settable aggregate function type and entity field list, plus a
 * read-only AggregateExpression object.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.GardeBex;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IAggregateValueExpression : IValueExpression
{
    public IEnumerable<DataSetFieldDTO> EntityFields { get; set; }
    public AggregateFunctionType AggregateFunctionType { get; set; }
    public AggregateExpression AggregateExpression { get; }

}
