namespace ZALDETEC.ExternalUserImport.DTO;

/// <summary>
/// Represents an abstract LDAP (Lightweight Directory Access Protocol) user connector.
/// </summary>
/// <remarks>This class serves as a base for implementing specific LDAP user connector functionality. It provides
/// a record-based structure that encapsulates common properties and behaviors shared across different LDAP user
/// connectors. Derived classes can extend this structure to tailor functionality to specific LDAP implementations or
/// use cases.</remarks>
public abstract record AbstractUserConnector;
