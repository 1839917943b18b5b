namespace ZALDETEC.ExternalUserImport.Enums;

/// <summary>
/// Растширение типа Ldap авторизации
/// </summary>
public enum LdapAuthType
{
    /// <summary>
    /// Для message text password auth прост для понимания и чувствителен к соблюдению протокола SSL. 
    /// </summary>
    Simple = 10,  // LDAP v3: SASL Simple и LDAP v2: authType Simple
    /// <summary>
    /// Для авторизации используются текущие сессии. Работает только под аккаунтом который имеет этот пароль. По сути production
    /// https://ru.wikipedia.org/wiki/GSSAPI
    /// </summary>
    GSSAPI = 90  // LDAP v3: SASL Kerberos
}
