namespace ZaldeTec.DataHandlers.ExpressionBuilder;

/// <summary>
/// Marks a builder of plain SQL expressions. Nothing is called through it; the operations come
/// from the provider interfaces listed beside it.
/// </summary>
internal interface ISqlBasicOperationsProvider
{
}
