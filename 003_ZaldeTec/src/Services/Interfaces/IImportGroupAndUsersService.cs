using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.ViewModels.UserGroup;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// сервис импорта пользователей и групп
/// </summary>
public interface IImportGroupAndUsersService
{
    #region One Record

    /// <summary>
    /// импорт одной группы
    /// </summary>
    Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>))> ImportOneGroupAsync(
        ActiveDirectoryGroupData group,
        int userConnectorId,
        CancellationToken cToken = default
    );

    #endregion One Record


    #region List

    /// <summary>
    /// импорт групп
    /// </summary>
    Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>>
        ImportGroupsAsync(
            IEnumerable<ActiveDirectoryGroupData> groups,
            int userConnectorId,
            CancellationToken cToken = default
        );

    #endregion List

    /// <summary>
    /// The stored group whose SID is <paramref name="domainPrincipal"/>, as imported by the
    /// connector <paramref name="userConnectorId"/>; null when there is none.
    /// </summary>
    Task<ZaldeTec.Database.Entities.Group?> UpdateGroupByDomainPrincipalForConnectorAsync(
        string domainPrincipal,
        int userConnectorId,
        CancellationToken cToken = default
    );


    #region Users

    #region One User

    /// <summary>
    /// импорт одного пользователя
    /// </summary>
    Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>))> ImportOneUserAsync(
        ActiveDirectoryUserData user,
        int userConnectorId,
        string? logInfo = null,
        CancellationToken cToken = default
    );


    #endregion One User

    #region List

    /// <summary>
    /// импорт пользователей
    /// </summary>
    Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>>
        ImportUsersAsync(
            IEnumerable<ActiveDirectoryUserData> users,
            int userConnectorId,
            bool isAuth = false,
            CancellationToken cToken = default
        );

    #endregion List

    #endregion
}
