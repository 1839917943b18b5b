using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// Derives straight from BusinessException, so EvvivioObjectNotFoundException handlers do not
/// catch it.
/// </summary>
public sealed class ThemeNotFoundException : BusinessException
{
    public ThemeNotFoundException()
    {
    }

    public ThemeNotFoundException(string message) : base(message)
    {
    }
}
