namespace ZaldeTec.Formulas.Exceptions;

/// <summary>
/// Ошибка в синтаксисе формул
/// </summary>
public sealed class FormulaSyntaxException : BaseFormulaException
{
    /// <summary>
    /// Формула в которой найдены ошибки
    /// </summary>
    public string? SourceFormula { get; set; } = null;

    public FormulaSyntaxException(string message) : this(null, message)
    {
    }

    /// <summary>
    /// sourceFormula is set only for errors found while replacing a particular reference; it holds
    /// that reference's name.
    /// </summary>
    public FormulaSyntaxException(string? sourceFormula, string message) : base(message)
    {
        SourceFormula = sourceFormula;
    }
}
