/*
 * Lists the kinds of custom text in a configuration. Each Description maps a member to a
 * snake_case key ending in _text, and three of the members are KPI error messages.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigsAdditional
{
	public enum CustomValuesConfigType
	{
		[Description("title_text")]
		Title = 0,

		[Description("subtitle_text")]
		SubTitle = 1,

		[Description("conditional_showing_text")]
		ConditionalShowing = 2,

		[Description("kpi_empty_field_error_text")]
		KpiEmptyFieldErrorText = 3,

		[Description("kpi_data_load_error_text")]
		KpiDataLoadErrorText = 4,

		[Description("kpi_empty_value_error_text")]
		KpiEmptyValueErrorText = 5,
	}
}
