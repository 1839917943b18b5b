/*
 * Reports that a value meant for an LDAP filter contained disallowed characters, keeping the
 * attribute, the offending value and the filter kind for callers and the message.
 */
namespace ZALDETEC.ExternalUserImport.Exceptions;

public sealed class InvalidLdapFilterNameException : BusinessException
{
    public string Attribute { get; }
    public string Value { get; }
    public string FilterKind { get; }

    public InvalidLdapFilterNameException(string attribute, string value, string filterKind)
        : base($"Invalid characters in LDAP filter ({filterKind}): {attribute}='{value}'")
    {
        Attribute  = attribute;
        Value      = value;
        FilterKind = filterKind;
    }
}
