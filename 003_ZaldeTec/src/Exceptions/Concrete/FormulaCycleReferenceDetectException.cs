/*
 * Sealed BusinessException holding two formula strings, Formula and CycledFormula; both
 * constructors set them, and only the second passes a message to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class FormulaCycleReferenceDetectException : BusinessException
{
    public string Formula { get; }
    public string CycledFormula { get; }

    public FormulaCycleReferenceDetectException(string formula, string cycledFormula)
    {
        Formula = formula;
        CycledFormula = cycledFormula;
    }

    public FormulaCycleReferenceDetectException(string message, string formula, string cycledFormula) : base(message)
    {
        Formula = formula;
        CycledFormula = cycledFormula;
    }
}
