/*
 * Adds exception types: a base class for business errors about an entity with an identifier, and
 * an error for an operation status that was not expected.
 */
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Exceptions;

/// <summary>
/// The identifier is set once by whichever constructor is used and exposed read-only for handlers.
/// </summary>
public abstract class IdentifiableBusinessEntityException<TId> : BusinessException
{
    public virtual TId Id { get; }

    protected IdentifiableBusinessEntityException(TId id)
    {
        Id = id;
    }

    protected IdentifiableBusinessEntityException(string message, TId id)
        : base(message)
    {
        Id = id;
    }

    protected IdentifiableBusinessEntityException(string message, Exception inner, TId id)
        : base(message, inner)
    {
        Id = id;
    }
}

public class UnexpectedOperationStatusException : BusinessException
{
    /// <summary>
    /// The message names both values, for example "Unexpected status 'X' of operation 'Import'."
    /// for status X.
    /// </summary>
    public UnexpectedOperationStatusException(StatusOperation status, string operation)
        : base($"Unexpected status '{status}' of operation '{operation}'.")
    {
    }
}
