/*
 * Business exception for a missing formula that can record the formula name. FormulaName stays
 * null unless the two-string constructor supplies it.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class FormulaNotFoundException : BusinessException
{
    public string? FormulaName { get; }

    public FormulaNotFoundException() { }

    public FormulaNotFoundException(string message)
        : base(message) { }

    public FormulaNotFoundException(string message, string formula)
        : base(message)
    {
        FormulaName = formula;
    }

    public FormulaNotFoundException(string message, Exception inner)
        : base(message, inner)
    { }
}
