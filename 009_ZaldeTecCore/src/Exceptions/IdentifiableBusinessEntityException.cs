/*
 * Business exception that also carries the identifier of the entity involved, typed by TId. Every
 * constructor requires the id and stores it.
 */
using System;

namespace ZaldeTec.Core.Exceptions;

public abstract class IdentifiableBusinessEntityException<TId> : BusinessException
{
    /// <summary>
    /// Getter-only and virtual. Only these constructors assign the stored value.
    /// </summary>
    public virtual TId Id { get; }

    protected IdentifiableBusinessEntityException(TId id)
    {
        Id = id;
    }

    protected IdentifiableBusinessEntityException(string message,
        TId id)
        : base(message)
    {
        Id = id;
    }

    protected IdentifiableBusinessEntityException(string message,
        Exception inner,
        TId id)
        : base(message, inner)
    {
        Id = id;
    }
}
