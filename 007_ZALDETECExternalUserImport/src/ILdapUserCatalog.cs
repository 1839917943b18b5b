using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;

namespace ZALDETEC.ExternalUserImport;

/// <summary>
/// Import and lazy-authentication methods accept several connectors, while CheckConnectionAsync and
/// AuthenticateAsync work on one. The Kerberos variant takes only a user name and no password.
/// Every method takes an optional cancellation token that defaults to none. Outcomes come wrapped
/// in IOperationResult, not in the Result struct.
/// </summary>
public interface ILdapUserCatalog
{
    /// <summary>
    /// Импорт из Ldap с группировкой по SamAccountName
    /// </summary>
    /// <returns>CollectionActiveDirectoryImportData</returns>
    Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiConnectorsAsync(IEnumerable<LdapUserConnector> connectors, CancellationToken cToken = default);
    
    /// <summary>
    /// Получение групп пользователей из Ldap (для ленивой загрузки)
    /// </summary>
    /// <returns>CollectionActiveDirectoryImportData</returns>
    Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiLazyConnectorsAsync(IEnumerable<LdapUserConnector> connectors, IEnumerable<string> userNames, CancellationToken cToken = default);
    
    /// <summary>
    /// Проверка на доступность удаленного коннектора
    /// </summary>
    /// <returns>IOperationResult</returns>
    Task<IOperationResult> CheckConnectionAsync(LdapUserConnector connector, CancellationToken cToken = default);
    
    /// <summary>
    /// Аутентификация по логину и паролю принадлежащему AD
    /// </summary>
    /// <returns>LdapAuth</returns>
    Task<IOperationResult<LdapAuth>> AuthenticateAsync(LdapUserConnector connector, string userName, string password, CancellationToken cToken = default);
    
    /// <summary>
    /// Ленивая аутентификация по логину и паролю принадлежащему AD
    /// </summary>
    /// <returns>LdapAuth</returns>
    Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(IEnumerable<LdapUserConnector> connectors, string userName, string password, CancellationToken cToken = default);
    
    /// <summary>
    /// Ленивая аутентификация по kerberos ticket
    /// </summary>
    /// <returns>LdapAuth</returns>
    Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(IEnumerable<LdapUserConnector> connectors, string userName, CancellationToken cToken = default);
}
