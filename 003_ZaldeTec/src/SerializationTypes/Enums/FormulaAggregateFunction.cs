/*
 * Formula aggregate kinds with explicit values; None is 0, the default.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum FormulaAggregateFunction
{
    None = 0,
    SqlAggregate = 1,
    GetSelectedCount = 2
}
