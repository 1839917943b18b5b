namespace ZaldeTec.Formulas.Helpers.Validators;

/// <summary>
/// Валидатор заголовков переменнных посимвольной проверкой кандидата заголовка
/// </summary>
public sealed class VariableTitleValidatorByChars
    : IVariableTitleValidator
{
    /// <summary>
    /// A null title throws ArgumentNullException, and an empty title returns false.
    /// </summary>
    public Boolean ValidateVariableTitle(String variableTitle)
    {
        ArgumentNullException.ThrowIfNull (variableTitle);

        // Char.IsNumber accepts any Unicode numeric character, not only ASCII digits.
        return variableTitle.Length != 0 &&
               variableTitle.All (c => Char.IsNumber (c) ||
                                       IsLatinOrCyrillicLetter (c) ||
                                       c == '-' || c == '_');
    }


    /// <summary>
    /// Проверка, является ли символ буквой или латинского или кириллического алфавита
    /// </summary>
    /// <param name="c">Проверяемый символ</param>
    /// <returns>
    /// Истину - если символ буква латинского или кириллического алфавита, в противном случае - Ложь
    /// </returns>
    private static bool IsLatinOrCyrillicLetter(char c)
    {
        // && binds tighter than ||, so IsLetter guards only the ASCII part. Accented Latin letters
        // fail, and outside ASCII only the listed code-point ranges pass.
        return Char.IsLetter (c) && (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') ||
               c is >= (Char)1040 and <= (Char)1071 || c == (Char)1025 ||
               c is >= (Char)1072 and <= (Char)1103 || c == (Char)1105;
    }
}
