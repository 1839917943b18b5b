using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// The LDAP imports come in pairs: one form takes a connector id and the other takes the connector
/// object. The connector-object forms are marked Obsolete with error set to false, so existing
/// callers still compile with only a warning.
/// </summary>
public interface IImportUserService
{
   Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersFromActiveDirectory(bool includeUsersFromLazyConnectors,
                                                                                          CancellationToken cToken = default);

   /// <summary>
   /// Unlike the other imports, this returns the user entity directly and takes no cancellation
   /// token.
   /// </summary>
   Task<ZaldeTecUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId);

   /// <summary>
   /// Импортирует пользователя из подключения с <see cref="UserConnectorType.LDAP"/>.
   /// </summary>
   /// <param name="connectorId">Внутренний идентификатор подключения</param>
   Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(int connectorId, CancellationToken cToken);
   /// <summary>
   /// Импортирует пользователя из подключения с <see cref="UserConnectorType.LDAP"/>.
   /// </summary>
   /// <param name="connectorId">Внутренний идентификатор подключения</param>
   Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(int connectorId, CancellationToken cToken);

   /// <summary>
   /// Используется для плавной миграции джобов. <b>Удалить через версию</b>.
   /// </summary>
   [Obsolete("Используется для плавной миграции джобов. Удалить через версию", false)]
   Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(LdapUserConnector userData, CancellationToken cToken);
   /// <summary>
   /// Используется для плавной миграции джобов. <b>Удалить через версию</b>.
   /// </summary>
   [Obsolete("Используется для плавной миграции джобов. Удалить через версию", false)]
   Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(LdapUserConnector userData, CancellationToken cToken);
}
