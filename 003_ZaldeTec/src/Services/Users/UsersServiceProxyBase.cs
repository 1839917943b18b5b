/*
 * Forwards every IUsersService and ICurrentUserProvider member to a wrapped users service supplied
 * at construction, adding no logic of its own. The class is abstract, so it is used only through a
 * subclass. Six members are virtual: both GetCurrentUserIdAsync overloads,
 * GetCachedCurrentUserInfoAsync, GetCachedUserInfoAsync, GetUserIdByName and IsUserAdmin(string).
 * A subclass can intercept those, while every other member always delegates unchanged. The only
 * state is the readonly reference to the wrapped service, set once and shared by all members.
 */
using System.Security.Claims;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services.Users;

/// <summary>
/// Класс-прокси для <see cref="IUsersService"/>.
/// </summary>
public abstract class UsersServiceProxyBase : IUsersService, ICurrentUserProvider {
	/// <summary>
	/// Ссылка на оригинальный сервис работы с пользователями.
	/// </summary>
	protected readonly IUsersService UsersService;

	/// <summary>
	/// Конструктор объекта класса <see cref="UsersServiceProxyBase"/>.
	/// </summary>
	/// <param name="usersService">Ссылка на оригинальный сервис работы с пользователями.</param>
	protected UsersServiceProxyBase(IUsersService usersService) {
		// The reference is stored as given, with no null check, so a null service only fails at
		// the first forwarded call. Subclasses can call this field directly to fall back to the
		// unmodified behaviour.
		UsersService = usersService;
	}

	/// <inheritdoc />
	public IQueryable<ZaldeTecUser> GetAllUsers => UsersService.GetAllUsers;

	/// <inheritdoc />
	public Task<ZaldeTec.Core.Operations.IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds, bool isActive, CancellationToken cancellationToken = new CancellationToken()) {
		// A default of new CancellationToken() equals default: a token that is never cancelled.
		// The wrapped task is returned without await, so the proxy adds no state machine, and
		// faults surface where the caller awaits.
		return UsersService.BulkUpdateInactiveFieldForUsersAsync(usersIds, isActive, cancellationToken);
	}

	/// <inheritdoc />
	public Task<List<string>> GetUserNamesLinkedToConnectorsAsync(IEnumerable<int> connectorIds, CancellationToken cancellationToken = default) {
		return UsersService.GetUserNamesLinkedToConnectorsAsync(connectorIds, cancellationToken);
	}

	/// <inheritdoc />
	public Task<List<ZaldeTecUser>> GetUsersNotInSidListAsync(IEnumerable<string> userNames, IEnumerable<string> userIds, CancellationToken cancellationToken = default) {
		return UsersService.GetUsersNotInSidListAsync(userNames, userIds, cancellationToken);
	}

	/// <inheritdoc />
	public Task<ZaldeTec.Core.Operations.IOperationResult> DeactivateUserAsync(string userId, string deactivatedBy, CancellationToken cancellationToken = default) {
		return UsersService.DeactivateUserAsync(userId, deactivatedBy, cancellationToken);
	}

	/// <inheritdoc />
	public Task ExecuteUpdateUserBlockedUntil(string userId) {
		return UsersService.ExecuteUpdateUserBlockedUntil(userId);
	}

	/// <inheritdoc />
	public Task<ZaldeTecUser> GetAdminUser() {
		// Non-virtual, like most members here: a subclass cannot change how the admin user is
		// found.
		return UsersService.GetAdminUser();
	}

	/// <inheritdoc />
	public ClaimsPrincipal GetCurrentUserClaimsPrincipal() {
		// Non-virtual, as are GetCurrentUserName and the parameterless IsUserAdmin. A subclass
		// that overrides the id lookups below still gets the claims principal straight from the
		// wrapped service.
		return UsersService.GetCurrentUserClaimsPrincipal();
	}

	/// <inheritdoc />
	public virtual Task<string> GetCurrentUserIdAsync(string token, CancellationToken cancellationToken = default) {
		// This token-based overload resolves through IUsersService, while the parameterless one
		// below goes through ICurrentUserProvider. Overriding one leaves the other forwarding as
		// before.
		return UsersService.GetCurrentUserIdAsync(token, cancellationToken);
	}

	/// <inheritdoc />
	public virtual Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default) {
		// The explicit cast requires the wrapped service to also implement ICurrentUserProvider,
		// or this call throws InvalidCastException. Calling through the interface reaches that
		// implementation even if it is explicit.
		return ((ICurrentUserProvider)UsersService).GetCurrentUserIdAsync(cancellationToken);
	}
	
	/// <inheritdoc />
	public virtual Task<UserInfo?> GetCachedCurrentUserInfoAsync() {
		// The result is nullable, so callers must handle a missing user. An override should keep
		// returning null rather than throwing for that case.
		return UsersService.GetCachedCurrentUserInfoAsync();
	}

	/// <inheritdoc />
	public virtual Task<UserInfo?> GetCachedUserInfoAsync(string userId) {
		// Virtual, so a subclass can replace or augment the cached lookup for any user id, not
		// only the current one.
		return UsersService.GetCachedUserInfoAsync(userId);
	}

	/// <inheritdoc />
	public string GetCurrentUserName() {
		return UsersService.GetCurrentUserName();
	}

	/// <inheritdoc />
	public Task<List<string>> GetGroupNamesByListIdsAsync(List<string> groupIds) {
		return UsersService.GetGroupNamesByListIdsAsync(groupIds);
	}

	/// <inheritdoc />
	public Task<List<Database.Entities.NoteUser>> GetNoteUsersByListIds(IEnumerable<string> ids, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetNoteUsersByListIds(ids, cancellationToken);
	}

	/// <inheritdoc />
	public Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Core.Query.PagedList<ZaldeTec.DTOs.UsersDTOs.AdminPageUserDto>>> GetPagedAllUsersAsync(int countOnPage, int page, QLicenseCore.BILicenseTypes licenseType, string searchText, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetPagedAllUsersAsync(countOnPage, page, licenseType, searchText, cancellationToken);
	}

	/// <inheritdoc />
	public Task<ZaldeTec.Database.Entities.Identity.ZaldeTecUser> GetUserByIdAsync(string userId) {
		return UsersService.GetUserByIdAsync(userId);
	}

	/// <inheritdoc />
	public virtual Task<string> GetUserIdByName(string userName) {
		// Virtual, so a subclass can change how a user name maps to an id, for example to resolve
		// names differently.
		return UsersService.GetUserIdByName(userName);
	}

	/// <inheritdoc />
	public Task<HashSet<string>> GetUserIds(IEnumerable<ZaldeTec.Database.Entities.SecurityFilter> securityFilters, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetUserIds(securityFilters, cancellationToken);
	}

	/// <inheritdoc />
	public Task<string> GetUserName(string userId) {
		return UsersService.GetUserName(userId);
	}

	/// <inheritdoc />
	public Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(CancellationToken cancellationToken = new CancellationToken()) {
		// This overload takes no ids, while the one below is limited to the given userIds; both
		// forward unchanged.
		return UsersService.GetUserNamesByIdsDictionary(cancellationToken);
	}

	/// <inheritdoc />
	public Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(IEnumerable<string> userIds, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetUserNamesByIdsDictionary(userIds, cancellationToken);
	}

	/// <inheritdoc />
	public Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIdsAsync(IEnumerable<string> userIds, CancellationToken cToken = new CancellationToken()) {
		// The token parameter is named cToken here, but it is passed through exactly like the
		// cancellationToken of the other members.
		return UsersService.GetUserRolesDictionaryByUserIdsAsync(userIds, cToken);
	}

	/// <inheritdoc />
	public Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds) {
		return UsersService.GetUsersByGroups(groupIds);
	}

	/// <inheritdoc />
	public Task<List<ZaldeTec.Database.Entities.Identity.ZaldeTecUser>> GetUsersByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetUsersByIdsAsync(userIds, cancellationToken);
	}

	/// <inheritdoc />
	public Task<List<ZaldeTec.Database.Entities.Identity.ZaldeTecUser>> GetUsersLikeNameAsync(string username, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetUsersLikeNameAsync(username, cancellationToken);
	}

	/// <inheritdoc />
	public Task<List<string>> GetUsersWithNoBlockedLicenses(CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.GetUsersWithNoBlockedLicenses(cancellationToken);
	}

	/// <inheritdoc />
	public Task<bool> IsPasswordExpired(ZaldeTec.Database.Entities.Identity.ZaldeTecUser user) {
		return UsersService.IsPasswordExpired(user);
	}

	/// <inheritdoc />
	public bool IsUserAdmin() {
		// The parameterless check is non-virtual and works on the current user, while the overload
		// below taking a userId can be overridden.
		return UsersService.IsUserAdmin();
	}

	/// <inheritdoc />
	public virtual Task<bool> IsUserAdmin(string userId) {
		// Virtual, so a subclass may alter admin detection for a specific user id without
		// affecting the current-user check above.
		return UsersService.IsUserAdmin(userId);
	}

	/// <inheritdoc />
	public Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = new CancellationToken()) {
		return UsersService.Select(propertyName, cancellationToken);
	}

	/// <inheritdoc />
	public Task<bool> UserHasActiveBaseLicense(string userId) {
		return UsersService.UserHasActiveBaseLicense(userId);
	}

	/// <inheritdoc />
	public Task<bool> UserIsActivePro(string userId) {
		return UsersService.UserIsActivePro(userId);
	}

	/// <inheritdoc />
	public Task<IList<string>> UsersWithProLicense() {
		return UsersService.UsersWithProLicense();
	}

	/// <inheritdoc />
	public KeyValuePair<bool, List<string>> ValidatePassword(string password) {
		// Returns a pair from the wrapped service: a bool plus a list of strings, passed through
		// untouched.
		return UsersService.ValidatePassword(password);
	}

	/// <inheritdoc />
	public DTOs.UsersDTOs.PasswordValidationResult ValidatePassword(ViewModels.Users.ChangeUserPasswordViewModel model) {
		// This overload takes the change-password view model and returns a
		// PasswordValidationResult. Neither ValidatePassword overload can be overridden.
		return UsersService.ValidatePassword(model);
	}
}
