/*
 * Kinds of configurable text, with implicit values from zero. Each member's Description is a
 * snake_case key ending in _text; for example, KpiDataLoadErrorText maps to
 * kpi_data_load_error_text.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigsAdditional
{
    public enum CustomValuesConfigType
    {
        [Description("title_text")]
        Title,

        [Description("subtitle_text")]
        SubTitle,

        [Description("conditional_showing_text")]
        ConditionalShowing,

        [Description("kpi_empty_field_error_text")]
        KpiEmptyFieldErrorText,

        [Description("kpi_data_load_error_text")]
        KpiDataLoadErrorText,

        [Description("kpi_empty_value_error_text")]
        KpiEmptyValueErrorText
    }
}
