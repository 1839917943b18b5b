/*
 * Central user contract that extends the current-user provider. It adds lookups by id, name and
 * name pattern, maps of groups and roles, and license checks. It also covers password validation
 * and expiry, admin checks and claims principals. The members mix styles: some return bare values,
 * some return operation results, and several are synchronous. Callers must therefore check which
 * failure path each member uses.
 */
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.User;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Models;
using QLicenseCore;

namespace ZaldeTec.Services.Interfaces;

public interface IUsersService : ICurrentUserProvider
{
    /// <summary>
    /// Declared as a property rather than a method; it exposes users as IQueryable, so callers can
    /// add query steps before the query executes.
    /// </summary>
    IQueryable<ZaldeTecUser> GetAllUsers { get; }
    Task<ZaldeTecUser> GetAdminUser();
    Task<string> GetCurrentUserIdAsync(string token, CancellationToken cancellationToken = default);
    Task<List<string>> GetGroupNamesByListIdsAsync(List<string> groupIds);
    Task<ZaldeTecUser> GetUserByIdAsync(string userId);
    /// <summary>
    /// Counterpart of GetUserByIdAsync: failure arrives in the operation result instead of a bare
    /// ZaldeTecUser.
    /// </summary>
    Task<IOperationResult<ZaldeTecUser>> TryGetUserByIdAsync(string userId);
    Task<string> GetUserIdByName(string userName);
    Task<string> GetUserName(string userId);
    /// <summary>
    /// Two overloads: this one takes no ids, while the next one builds the id-to-name map for the
    /// given ids only.
    /// </summary>
    Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(CancellationToken cancellationToken = default);
    Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(IEnumerable<string> userIds, CancellationToken cancellationToken = default);
    Task<List<ZaldeTecUser>> GetUsersByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default);
    Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIds(IEnumerable<string> userIds);
    /// <summary>
    /// The outer key is an int group id, and each value is a string-to-string map.
    /// </summary>
    Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds);
    Task<List<ZaldeTecUser>> GetUsersLikeNameAsync(string username, CancellationToken cancellationToken = default);
    Task<List<string>> GetUsersWithNoBlockedLicenses(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous group checks that take the current user's group ids as a list; the directory
    /// variant's parameter name says it needs directory groups and application groups loaded.
    /// </summary>
    bool IsApplicationAccessibleByUserGroups(IEnumerable<ApplicationGroup> appGroups, List<int> currentUserGroups);
    bool IsDirectoryAccessibleByUserGroups(Directory dirWithDirGroupsAndAppGroups, List<int> currentUserGroups);
    Task<bool> IsPasswordExpired(ZaldeTecUser user);
    Task<bool> IsUserInAdminRole(string userId);
    Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two ValidatePassword overloads have different result shapes: the raw-string form returns
    /// a bool paired with a string list, while the view-model form returns a
    /// PasswordValidationResult.
    /// </summary>
    KeyValuePair<bool, List<string>> ValidatePassword(string password);
    PasswordValidationResult ValidatePassword(ChangeUserPasswordViewModel model);
    /// <summary>
    /// Returns a HashSet, so each user id appears at most once however many of the security filters
    /// match it.
    /// </summary>
    Task<HashSet<string>> GetUserIds(IEnumerable<SecurityFilter> securityFilters, CancellationToken cancellationToken = default);
    Task ExecuteUpdateUserBlockedUntil(string userId);
    Task<Dictionary<string,string>> GetAllGroupNames(CancellationToken cancellationToken = default);
    Task<IList<string>> UsersWithProLicense();
    Task<bool> UserIsActivePro(string userId);
    Task<bool> UserHasActiveBaseLicense(string userId);
    string GetCurrentUserName();
    Task<IEnumerable<ZaldeTecUser>> GetAllAdminUsers();
    Task<List<NoteUser>> GetNoteUsersByListIds(IEnumerable<string> ids, CancellationToken cancellationToken = default);
    
    Task<List<ZaldeTecUser>> GetUsersByNamesPatternAsync(string userNamesPattern, CancellationToken cancellationToken = default);
    
    Task<List<string>> GetOrderedAllUsersIdsAsync(CancellationToken cancellationToken = default);

    Task<IOperationResult<string>> GetCurrentUserKerberosTicketAsync();
    /// <summary>
    /// Paging takes a per-page count and a page number, plus a license type and search text.
    /// </summary>
    Task<IOperationResult<PagedList<AdminPageUserDto>>> GetPagedAllUsersAsync(int countOnPage, int page,
        BILicenseTypes licenseType, string searchText, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one flag value to the listed user ids in a single call.
    /// </summary>
    Task<IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds, bool isActive, CancellationToken cancellationToken = default);
    bool IsUserAdmin();

    /// <summary>
    /// Builds a principal for any user id asynchronously, while the current-user form below is
    /// synchronous.
    /// </summary>
    Task<ClaimsPrincipal> GetClaimsPrincipalByUserIdAsync(string userId);
    ClaimsPrincipal GetCurrentUserClaimsPrincipal();
}
