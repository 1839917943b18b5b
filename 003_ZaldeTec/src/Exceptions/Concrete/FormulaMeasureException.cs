/*
 * Keeps a measure name and a formula; the one-argument constructor sets Formula to an empty
 * string, not null, and neither passes a message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class FormulaMeasureException : BusinessException
{
    public FormulaMeasureException(string measure)
    {
        Measure = measure;
        Formula = string.Empty;
    }

    public FormulaMeasureException(string measure, string formula)
    {
        Measure = measure;
        Formula = formula;
    }

    public string Measure { get; }
    public string Formula { get; }
}
