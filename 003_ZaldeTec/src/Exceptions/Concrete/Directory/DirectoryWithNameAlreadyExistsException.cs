/*
 * A sealed BusinessException with no extra state, so it cannot be subclassed; its constructors
 * forward an optional message and an optional inner exception to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Directory
{
    public sealed class DirectoryWithNameAlreadyExistsException : BusinessException
    {
        public DirectoryWithNameAlreadyExistsException()
        {
        }

        public DirectoryWithNameAlreadyExistsException(string message) : base(message)
        {
        }

        public DirectoryWithNameAlreadyExistsException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
