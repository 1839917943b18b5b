/*
 * Pairs a sort type with a dataset field, and extends no base expression interface.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ISortWeightExpressionProperties
{
    public ConfigSortType SortType { get; }
    public DataSetFieldDTO DataSetSortWeightField { get; }
}
