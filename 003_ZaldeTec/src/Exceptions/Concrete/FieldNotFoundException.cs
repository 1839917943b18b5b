/*
 * Business exception for a field that could not be found. It can name that field and a formula
 * title, and both properties stay null unless the matching constructor sets them.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class FieldNotFoundException : BusinessException
{
    public string? NotFoundField { get; }
    public string? FormulaTitle { get; }

    public FieldNotFoundException() { }

    public FieldNotFoundException(string message)
        : base(message) { }

    public FieldNotFoundException(string message, string field)
    : base(message) => NotFoundField = field;

    public FieldNotFoundException(string message, Exception inner)
        : base(message, inner)
    { }

    public FieldNotFoundException(string message, string field, string formulaTitle)
      : base(message)
    {
        NotFoundField = field;
        FormulaTitle = formulaTitle;
    }
}
