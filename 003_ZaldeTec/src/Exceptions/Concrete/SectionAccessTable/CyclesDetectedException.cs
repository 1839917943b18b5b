using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SectionAccessTable;

/// <summary>
/// Rebuilding the model relationships around a section access table would close a cycle.
/// </summary>
public sealed class CyclesDetectedException : BusinessException
{
    public CyclesDetectedException(string message) : base(message)
    {
    }
}
