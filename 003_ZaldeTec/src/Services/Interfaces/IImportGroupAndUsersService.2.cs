using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Models.IdentityModel;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Every import reports per item. The single-item methods return the source record together with a
/// TypeOperationResult and the detailed operation result. The batch methods return the same pair in
/// a dictionary keyed by the source record. Because the key is IActiveDirectoryData, two input
/// records that compare equal map to one entry, so results should be matched back through the
/// dictionary, not by input order. Every call is bound to one connector through userConnectorId.
/// Only the batch user import accepts isAuth, and only the single user import accepts logInfo.
/// </summary>
public interface IImportGroupAndUsersService
{
   /// <summary>
   /// Сохраняет группу из провайдера пользователя в базу данных
   /// </summary>
   /// <param name="group">
   /// Группа пользователя, данные с провайдера.
   /// </param>
   /// <param name="cToken">
   /// Токен отмены операции
   /// </param>
   /// <returns>
   /// Результат операции
   /// </returns>
   Task<(IActiveDirectoryData adGroupData, (TypeOperationResult OperationResult, IOperationResult<UserGroupDto> Value))> ImportOneGroupAsync(ActiveDirectoryGroupData group,
                                                                                                                                          int userConnectorId,
                                                                                                                                          CancellationToken cToken = default);

   /// <summary>
   /// Сохраняет группы из провайдера пользователя в базу данных
   /// </summary>
   /// <param name="groups">
   /// Группа пользователя, данные с провайдера.
   /// </param>
   /// <param name="cToken">
   /// Токен отмены операции
   /// </param>
   /// <returns>
   /// Результат операции
   /// </returns>
   Task<Dictionary<IActiveDirectoryData, (TypeOperationResult OperationResult, IOperationResult<UserGroupDto> Value)>>
      ImportGroupsAsync(IEnumerable<ActiveDirectoryGroupData> groups, int userConnectorId, CancellationToken cToken = default);

   /// <summary>
   /// Импортировать одного пользователя.
   /// </summary>
   Task<(IActiveDirectoryData adUserData, (TypeOperationResult OperationResult, IOperationResult<ZaldeTecUser> Value))> ImportOneUserAsync(ActiveDirectoryUserData user,
                                                                                                                                        int userConnectorId,
                                                                                                                                        string logInfo = null,
                                                                                                                                        CancellationToken cToken = default);

   /// <summary>
   /// Импортировать пользователей.
   /// </summary>
   Task<Dictionary<IActiveDirectoryData, (TypeOperationResult OperationResult, IOperationResult<ZaldeTecUser> Value)>> ImportUsersAsync(IEnumerable<ActiveDirectoryUserData> users,
                                                                                                                                       int userConnectorId,
                                                                                                                                       bool isAuth = false,
                                                                                                                                       CancellationToken cToken = default);
}
