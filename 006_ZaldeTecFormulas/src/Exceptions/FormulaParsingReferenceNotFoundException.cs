namespace ZaldeTec.Formulas.Exceptions;

/// <summary>
/// Не найдены выражения на которое должна была заменятся ссылка в формуле
/// </summary>
public sealed class FormulaParsingReferenceNotFoundException : BaseFormulaException
{
    /// <summary>
    /// ErrorList holds the reference names that resolved to empty text.
    /// </summary>
    public FormulaParsingReferenceNotFoundException(List<string>? errorList) : base("No reference objects were found:", errorList)
    {
    }
}
