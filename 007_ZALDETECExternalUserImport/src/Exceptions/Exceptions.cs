namespace ZALDETEC.ExternalUserImport.Exceptions;

/// <summary>
///     Marker base for domain/business errors.
/// </summary>
public abstract class BusinessException : Exception
{
    /// <summary>
    /// The constructors are protected, so only derived types create instances, and catching
    /// BusinessException catches all of them.
    /// </summary>
    protected BusinessException()
    {
    }

    protected BusinessException(string message) : base(message)
    {
    }

    protected BusinessException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// Thrown when a LDAP directory does not contain a value for a required attribute during
/// ActiveDirectory import.
/// </summary>
public sealed class DirectoryAttributeNotFoundException : BusinessException
{
    /// <summary>
    /// No message is passed, so Message is the base default text. Callers read Key for the
    /// attribute name as it was requested.
    /// </summary>
    public DirectoryAttributeNotFoundException(string key)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>
/// Represents an error that occurs when an invalid LDAP filter is provided to the User connector.
/// </summary>
public sealed class InvalidLdapFilterNameException : BusinessException
{
    public string Attribute { get; }
    public string Value { get; }
    public string FilterKind { get; }
}

/// <summary>
/// Represents an exception that is thrown when an enabled user connector could not been found.
/// </summary>
public sealed class UserConnectorNotFoundEnabledException : BusinessException
{
    /// <summary>
    ///  Initializes a new instance of the <see cref="UserConnectorNotFoundEnabledException"/> class.
    /// </summary>
    public UserConnectorNotFoundEnabledException()
    {
    }

    /// <summary>
    ///  Initializes a new instance of the <see cref="UserConnectorNotFoundEnabledException"/> with a specified error message.
    /// </summary>
    /// <param name="message">Message error.</param>
    public UserConnectorNotFoundEnabledException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UserConnectorNotFoundEnabledException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">Message error.</param>
    /// <param name="inner">The exception that is the cause of the current exception.</param>
    public UserConnectorNotFoundEnabledException(string message, Exception inner) : base(message, inner)
    {
    }
}
