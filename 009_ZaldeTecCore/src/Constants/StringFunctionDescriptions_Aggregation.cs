/*
 * Continues the same partial class with help text for the aggregation functions, pairing each
 * description with its syntax template.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
	public const string COUNT_DESCRIPTION = "COUNT() подсчитывает количество строк, соответствующих условию.";
	
    /// <summary>
    /// All six templates share one shape: an optional set expression in braces, an optional TOTAL
    /// keyword, and then the field name. Both optional parts sit in square brackets.
    /// </summary>
    public const string COUNT_SYNTAX = "Count({[SetExpression]} [TOTAL] field_name)";

	public const string SUM_DESCRIPTION = "SUM() суммирует значения в столбце.";
	
    public const string SUM_SYNTAX = "Sum({[SetExpression]} [TOTAL] field_name)";

	public const string AVG_DESCRIPTION = "AVG() вычисляет среднее значение в столбце.";
	
    public const string AVG_SYNTAX = "Avg({[SetExpression]} [TOTAL] field_name)";

	public const string MAX_DESCRIPTION = "MAX() возвращает максимальное значение в столбце.";
	
    public const string MAX_SYNTAX = "Max({[SetExpression]} [TOTAL] field_name)";

	public const string MIN_DESCRIPTION = "MIN() возвращает минимальное значение в столбце.";
	
    public const string MIN_SYNTAX = "Min({[SetExpression]} [TOTAL] field_name)";

	public const string MEDIAN_DESCRIPTION = "MEDIAN() вычисляет медиану диапазона значений в столбце.";
	
    public const string MEDIAN_SYNTAX = "Median({[SetExpression]} [TOTAL] field_name)";
}
