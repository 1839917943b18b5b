namespace ZaldeTec.Formulas.Helpers.Validators;

/// <summary>
/// Валидатор заголовков переменных: проверяет, годится ли кандидат в заголовок переменной
/// Checks whether a text may be used as the title of a variable.
/// </summary>
public interface IVariableTitleValidator
{
    /// <summary>
    /// True when the title may be used as a variable title.
    /// True when the title is allowed.
    /// </summary>
    Boolean ValidateVariableTitle(String variableTitle);
}
