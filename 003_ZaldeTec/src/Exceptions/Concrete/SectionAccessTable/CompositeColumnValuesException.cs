using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// A section access column holds composite values (several values in one cell).
/// </summary>
public sealed class CompositeColumnValuesException : BusinessException
{
    public CompositeColumnValuesException(string message) : base(message)
    {
    }
}
