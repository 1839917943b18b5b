using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.ViewModels.User;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Identity;
using ActiveDirectoryImportResultData = ZaldeTec.SerializationTypes.ActiveDirectoryImportResultData;

namespace ZaldeTec.Services.Interfaces;


/// <summary>
/// Results use the ActiveDirectoryImportResultData alias from ZaldeTec.SerializationTypes. The
/// alias is needed because ZALDETEC.ExternalUserImport.SerializationTypes is imported as well.
/// </summary>
public interface IImportUserService
{
    /// <summary>
    /// includeUsersFromLazyConnectors has no default, so every caller must decide it.
    /// </summary>
    Task<IOperationResult<ActiveDirectoryImportResultData>>
        ImportUsersFromActiveDirectory(bool includeUsersFromLazyConnectors, CancellationToken cToken = default);
/// <summary>
/// Метод подготавливает обработанного внешнего пользователя для сохранения в БД
/// </summary>
/// <param name="userData">данные внешнего пользователя после обработки коннектором</param>
/// <param name="connectorId">ID коннектора, с которым работает в данный момент система</param>
/// <remarks>Возвращённый <see cref="ZaldeTecUser"/> НЕ содержит информацию о группах!</remarks>
    Task<ZaldeTecUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId);

    /// <summary>
    /// Метод импортирует LDAP пользователей
    /// с учетом true state
    /// </summary>
    /// <remarks>для правильного импорта ldap</remarks>
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(
        int connectorId,
        CancellationToken cToken
    );

    /// <summary>
    /// Только импорт с уже отключенной конкурентностью
    /// </summary>
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(
        int connectorId,
        CancellationToken cToken
    );

    /// <summary>
    /// Overload that takes the connector object instead of connectorId; new callers should use the
    /// connectorId overload.
    /// </summary>
    [Obsolete("Используется для плавной миграции джобов. Удалить через версию")]
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(
        LdapUserConnector userData,
        CancellationToken cToken
    );

    /// <summary>
    /// Obsolete counterpart of the connectorId overload of ImportLdapUserConcurrentDisabledAsync
    /// that takes the connector object.
    /// </summary>
    [Obsolete("Используется для плавной миграции джобов. Удалить через версию")]
    /// <summary>
    /// Только импорт с уже отключенной конкурентностью
    /// </summary>
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(
        LdapUserConnector userData,
        CancellationToken cToken
    );
}
