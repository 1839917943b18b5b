using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.View
{
    /// <summary>
    /// Derives from BusinessException directly, so EvvivioObjectNotFoundException handlers do not
    /// catch it.
    /// </summary>
    public class EqualsViewNotFoundException : BusinessException
    {
        public EqualsViewNotFoundException()
         {
        }

        public EqualsViewNotFoundException(string message) : base(message)
        {
        }

        public EqualsViewNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
