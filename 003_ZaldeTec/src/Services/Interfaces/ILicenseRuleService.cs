using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.ViewModels.License;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Covers license rules: CRUD operations, matching users through SecurityFilter lists, and granting
/// or withdrawing licenses when users or groups change.
/// </summary>
public interface ILicenseRuleService
{
    /// <summary>
    /// rules is optional and defaults to null.
    /// </summary>
    Task<bool> AddLicenseToUser(
        string userId,
        IList<LicenseRule>? rules = null,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Получить страничку правил лицензии
    /// </summary>
    /// <param name="request"></param>
    Task<OperationResult<PagedList<LicenseRule>>> GetPageAsync(LicenseRulePageRequest request);

    /// <summary>
    /// Получить типы лицензий
    /// </summary>
    Task<OperationResult<PagedList<LicenseTypeViewRecord>>> GetLicensesTypes();

    /// <summary>
    /// Получить правило лицензирования по идентификатору
    /// </summary>
    /// <param name="token"></param>
    /// <param name="id"></param>
    Task<OperationResult<LicenseRule>> GetAsync(int id, CancellationToken token = default);

    /// <summary>
    /// Takes the LicenseRule entity directly, whereas UpdateAsync takes a LicenseRuleRequest.
    /// </summary>
    Task<IOperationResult<LicenseRule>> CreateAsync(LicenseRule entity,
        CancellationToken token = default);

    /// <summary>
    /// Обновить правило лицензирования
    /// </summary>
    /// <param name="id"></param>
    /// <param name="entity"></param>
    /// <param name="token"></param>
    Task<IOperationResult<LicenseRule>> UpdateAsync(int id, LicenseRuleRequest entity,
        CancellationToken token = default);

    /// <summary>
    /// The deleted rule is returned inside the result.
    /// </summary>
    Task<IOperationResult<LicenseRule>> DeleteAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Получить пользователей и группы, подходящие под выбранные фильтры
    /// </summary>
    /// <param name="filters"></param>
    /// <param name="exceptLicensedUsers">иключать из рассмотрения уже лицензированных пользователей</param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task<HashSet<string>> GetUserIds(List<SecurityFilter> filters, bool exceptLicensedUsers = true,
        CancellationToken cToken = default);

    /// <summary>
    /// Получить данные о лицензии пользователя по идентификатору
    /// #1203
    /// </summary>
    /// <param name="userId"></param>
    Task<LicenseStatusDTO> LicenseStatus(string userId);

    /// <summary>
    /// isNeedAllRules has no default, so every caller of this single-user overload must choose it.
    /// </summary>
    Task ManageLicenseAsync(ZaldeTecUser user, ChangeType changeType, bool isNeedAllRules,
        CancellationToken cToken = default);

    /// <summary>
    /// Bulk overload for many users; unlike the single-user one it has no isNeedAllRules flag and
    /// no cancellation token.
    /// </summary>
    Task ManageLicenseAsync(IEnumerable<ZaldeTecUser> users, ChangeType changeType);

    /// <summary>
    /// Overload driven by user-group relationships rather than by users; changeType describes how
    /// those relationships changed.
    /// </summary>
    Task ManageLicenseAsync(IEnumerable<UserGroupRelationship> userGroupRelationships, ChangeType changeType, CancellationToken cToken = default);

    /// <summary>
    /// Пользователю не выдана лицензия, существует хоть одно правило, пользователь подходит хоть под одно условие
    /// => тогда нужно выдать лицензию
    /// в том числе если пользователь добавлен в группу, добавить или изменить любое правило
    /// </summary>
    /// <param name="userId"></param>
    Task<bool> AllocateToNewUser(string userId);

    /// <summary>
    /// Takes the whole rule list in a single call.
    /// </summary>
    Task UpdateUsersRules(List<LicenseRule> entityList);
}
