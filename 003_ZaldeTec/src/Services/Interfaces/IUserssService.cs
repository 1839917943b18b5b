/*
 * Declares the user service contract, which also takes on the members of ICurrentUserProvider. It
 * exposes user entities, names, roles, groups, license checks and password validation, and this
 * file also holds the TypeOperationResult enum. Most members return a Task. The current user's
 * name, the claims principal, both password checks and the parameterless admin check return
 * synchronously.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Users;
using QLicenseCore;
using System.Security.Claims;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// New has the underlying value 0, so a field of this type that was never assigned reads as New.
/// </summary>
public enum TypeOperationResult
{
    // создание
    New,
    // обновление
    Update
}
/// <summary>
/// Inheriting ICurrentUserProvider means any implementation must supply that interface's members
/// alongside the ones declared here.
/// </summary>
public interface IUsersService : ICurrentUserProvider
{
    /// <summary>
    /// Exposed as IQueryable rather than a list, so callers can add filters, ordering or
    /// projections before the query is enumerated.
    /// </summary>
    IQueryable<ZaldeTecUser> GetAllUsers { get; }

    Task<ZaldeTecUser> GetAdminUser();

    Task<string> GetCurrentUserIdAsync(string token, CancellationToken cancellationToken = default);

    Task<UserInfo> GetCachedCurrentUserInfoAsync();

    Task<UserInfo> GetCachedUserInfoAsync(string userId);

    Task<List<string>> GetGroupNamesByListIdsAsync(List<string> groupIds);

    Task<ZaldeTecUser> GetUserByIdAsync(string userId);

    Task<string> GetUserIdByName(string userName);

    Task<string> GetUserName(string userId);

    /// <summary>
    /// Parameterless overload of the id-keyed name dictionary. The overload below takes the set of
    /// user ids to include.
    /// </summary>
    Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(CancellationToken cancellationToken = default);

    Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(IEnumerable<string> userIds, CancellationToken cancellationToken = default);

    Task<List<ZaldeTecUser>> GetUsersByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default);

    Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIdsAsync(IEnumerable<string> userIds,
        CancellationToken cToken = default);

    /// <summary>
    /// Returns a nested map: the outer key is an int from the given group ids, and each value is
    /// its own string-to-string dictionary.
    /// </summary>
    Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds);

    Task<List<ZaldeTecUser>> GetUsersLikeNameAsync(string username, CancellationToken cancellationToken = default);

    Task<List<string>> GetUsersWithNoBlockedLicenses(CancellationToken cancellationToken = default);

    Task<bool> IsPasswordExpired(ZaldeTecUser user);

    Task<bool> IsUserAdmin(string userId);

    Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Two password checks with different result shapes. This overload takes a bare string and
    /// returns a pair made of a bool and a list of strings. The overload below takes the whole
    /// change-password view model and returns a PasswordValidationResult.
    /// </summary>
    KeyValuePair<bool, List<string>> ValidatePassword(string password);

    PasswordValidationResult ValidatePassword(ChangeUserPasswordViewModel model);

    Task<HashSet<string>> GetUserIds(IEnumerable<SecurityFilter> securityFilters, CancellationToken cancellationToken = default);

    Task ExecuteUpdateUserBlockedUntil(string userId);

    Task<IList<string>> UsersWithProLicense();

    Task<bool> UserIsActivePro(string userId);

    Task<bool> UserHasActiveBaseLicense(string userId);

    string GetCurrentUserName();

    ClaimsPrincipal GetCurrentUserClaimsPrincipal();

    Task<List<NoteUser>> GetNoteUsersByListIds(IEnumerable<string> ids, CancellationToken cancellationToken = default);
    /// <summary>
    /// The page size, page number, license type and search text all feed one request. The page
    /// comes back as a PagedList of AdminPageUserDto wrapped in IOperationResult.
    /// </summary>
    Task<IOperationResult<PagedList<AdminPageUserDto>>> GetPagedAllUsersAsync(
    int countOnPage,
    int page,
    BILicenseTypes licenseType,
    string searchText,
    CancellationToken cancellationToken = default);

    /// <summary>
    /// One isActive value is applied to every id in the array within a single call.
    /// </summary>
    Task<IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds,
     bool isActive,
     CancellationToken cancellationToken = default);

    Task<List<string>> GetUserNamesLinkedToConnectorsAsync(IEnumerable<int> connectorIds, CancellationToken cancellationToken = default);

    Task<List<ZaldeTecUser>> GetUsersNotInSidListAsync(IEnumerable<string> userNames, IEnumerable<string> userIds, CancellationToken cancellationToken = default);

    Task<IOperationResult> DeactivateUserAsync(string userId, string deactivatedBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Parameterless overload of IsUserAdmin. It is synchronous, unlike the string-id overload
    /// above, which returns Task&lt;bool&gt;.
    /// </summary>
    bool IsUserAdmin();
}
