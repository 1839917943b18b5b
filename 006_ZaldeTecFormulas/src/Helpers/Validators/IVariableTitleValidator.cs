namespace ZaldeTec.Formulas.Helpers.Validators;

/// <summary>
/// Checks whether a text may be used as the title of a variable.
/// </summary>
public interface IVariableTitleValidator
{
    /// <summary>
    /// True when the title is allowed.
    /// </summary>
    Boolean ValidateVariableTitle(String variableTitle);
}
