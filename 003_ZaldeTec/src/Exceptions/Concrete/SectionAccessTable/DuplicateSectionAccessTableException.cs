/*
 * Sealed type whose only constructor requires a message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

public sealed class DuplicateSectionAccessTableException : BusinessException
{
    public DuplicateSectionAccessTableException(string message) : base(message)
    {
    }
}
