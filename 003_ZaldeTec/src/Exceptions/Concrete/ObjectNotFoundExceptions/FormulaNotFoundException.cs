/*
 * Sealed not-found exception with an optional formula name; only the (message, formula)
 * constructor sets FormulaName, so the others leave it null.
 */
namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class FormulaNotFoundException : EvvivioObjectNotFoundException
{
    public string? FormulaName { get; }

    public FormulaNotFoundException()
    {
    }

    public FormulaNotFoundException(string message) : base(message)
    {
    }

    public FormulaNotFoundException(string message, string? formula) : base(message)
    {
        FormulaName = formula;
    }

    public FormulaNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
