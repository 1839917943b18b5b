/*
 * Pairs a sort type with the data set field whose values serve as sort weight.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ISortWeightExpressionProperties
{
    ConfigSortType SortType { get; }
    DataSetFieldDTO DataSetSortWeightField { get; }
}
