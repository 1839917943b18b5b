/*
 * Business exception for a missing application that can carry the numeric id that was looked up.
 * Id stays 0 when a constructor without an id is used.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions;
public class ApplicationNotFoundException : BusinessException
{
    public int Id { get; }

    public ApplicationNotFoundException()
    {
    }

    public ApplicationNotFoundException(string message) : base(message)
    {
    }

    public ApplicationNotFoundException(string message, int id) : base(message)
    {
        Id = id;
    }

    public ApplicationNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }

    public ApplicationNotFoundException(string message, int id, Exception inner) : base(message, inner)
    {
        Id = id;
    }
}
