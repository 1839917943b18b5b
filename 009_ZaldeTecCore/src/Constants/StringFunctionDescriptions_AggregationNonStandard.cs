/*
 * Adds help text for Aggr and Concat, whose templates differ from the standard aggregation form.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
	public const string AGGR_DESCRIPTION = "AGGR() возвращает массив значений вычислений для указанного измерения (нескольких измерений).";

	public const string AGGR_SYNTAX = "Aggr(inner_aggregation, dimension1, dimension2, ...)";

	public const string CONCAT_DESCRIPTION = "Возвращает агрегированное объединение строк всех значений выражения, оцениваемого по каждому измерению";

    /// <summary>
    /// The optional arguments nest, so sort_weight can only be given after a delimiter.
    /// </summary>
    public const string CONCAT_SYNTAX = "Concat({[SetExpression]} [DISTINCT] [TOTAL] field_name[, delimiter[, sort_weight]])";
}
