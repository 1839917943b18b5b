/*
 * Business exception type named for an LDAP import that returned no data. It adds nothing beyond
 * the empty, message and message-plus-inner constructors.
 */
using ZaldeTec.Core.Exceptions;

using System;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class EmptyDataImportLdapException : BusinessException
{
    /// <inheritdoc />
    public EmptyDataImportLdapException() : base() { }

    /// <inheritdoc />
    public EmptyDataImportLdapException(string message) : base(message) { }

    /// <inheritdoc />
    public EmptyDataImportLdapException(string message, Exception inner) : base(message, inner) { }
}
