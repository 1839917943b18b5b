/*
 * Adds help text for DISTINCT and for the functions that read the current selections.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
	/// <summary>
	/// DISTINCT is a keyword inside an aggregation rather than a function of its own. It therefore
	/// gets a USAGE_NOTE constant in place of a DESCRIPTION, and its syntax uses a placeholder
	/// Aggregation call.
	/// </summary>
	public const string DISTINCT_USAGE_NOTE = "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.";

	public const string DISTINCT_SYNTAX = "Aggregation(Distinct field_name)";

	public const string GETSELECTEDCOUNT_DESCRIPTION = "GETSELECTEDCOUNT() возвращает количество значений, выбранных в фильтре для указанного поля.";

	public const string GETSELECTEDCOUNT_SYNTAX = "GetSelectedCount(field_name)";

	public const string GETFIELDSELECTION_DESCRIPTION = "GETFIELDSELECTION() возвращает строку с текущими выборками в поле.";

    public const string GETFIELDSELECTION_SYNTAX = "GetFieldSelections(field_name [, value_sep [, max_values]])";
}
