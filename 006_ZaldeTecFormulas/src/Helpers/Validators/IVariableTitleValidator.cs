namespace ZaldeTec.Formulas.Helpers.Validators;

/// <summary>
/// Валидатор заголовков переменных: проверяет, годится ли кандидат в заголовок переменной
/// </summary>
public interface IVariableTitleValidator
{
    /// <summary>
    /// True when the title may be used as a variable title.
    /// </summary>
    Boolean ValidateVariableTitle(String variableTitle);
}
