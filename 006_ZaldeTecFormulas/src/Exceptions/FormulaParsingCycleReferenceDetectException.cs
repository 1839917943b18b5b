/*
 * Raised when reference expansion finds a cycle; its error list holds the reference names recorded
 * so far.
 */
namespace ZaldeTec.Formulas.Exceptions;

/// <summary>
/// Обнаружено зацикливание
/// </summary>
public sealed class FormulaParsingCycleReferenceDetectException : BaseFormulaException
{
    public FormulaParsingCycleReferenceDetectException(List<string> errorList) : base("Cyclic entries are found in the formula", errorList)
    {
    }
}
