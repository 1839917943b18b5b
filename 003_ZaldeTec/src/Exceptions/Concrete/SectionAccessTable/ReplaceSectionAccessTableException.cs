/*
 * Sealed BusinessException with a single message-only constructor.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

public sealed class ReplaceSectionAccessTableException : BusinessException
{
    public ReplaceSectionAccessTableException(string message) : base(message)
    {
    }
}
