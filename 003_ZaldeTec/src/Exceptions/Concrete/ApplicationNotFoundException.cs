/*
 * Signals that an application could not be found and carries whichever identifier was looked up,
 * plus a fixed localization key. Constructors that take a Guid fill Id, and those that take an int
 * fill InternalId. No constructor sets both, so the other one stays null. The message-only and
 * parameterless forms leave both null. Both properties are init-only, so a caller can still set
 * them in an object initializer after any constructor.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class ApplicationNotFoundException : BusinessException, ILocalizable
{
    /// <summary>
    /// ID application is not exists
    /// </summary>
    public Guid? Id { get; init; }

    /// <summary>
    /// Internal ID application is not exists
    /// </summary>
    public int? InternalId { get; init; }

    /// <inheritdoc />
    public string LocalizationKey => "ApplicationIsNotFound";

    /// <inheritdoc />
    public ApplicationNotFoundException() : base() { }

    /// <inheritdoc />
    public ApplicationNotFoundException(Guid id) : base() 
    { 
        Id = id;
    }

    /// <inheritdoc />
    public ApplicationNotFoundException(int id) : base()
    {
        InternalId = id;
    }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message) : base(message) { }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message, Guid id) : base(message) 
    {
        Id = id;
    }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message, int id) : base(message)
    {
        InternalId = id;
    }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message, Guid id, Exception inner) : base(message, inner) 
    {
        Id = id;
    }

    /// <inheritdoc />
    public ApplicationNotFoundException(string message, int id, Exception inner) : base(message, inner) 
    {
        InternalId = id;
    }
}
