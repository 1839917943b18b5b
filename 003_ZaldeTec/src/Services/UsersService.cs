/*
 * Answers user questions for the rest of the app: current-user resolution, lookups by id, name,
 * group, role and license, password and profile checks, and activation changes, all over the
 * Identity user store and the EF Core context. The current user id comes from the scope's cached
 * user info first, then from the authenticated name, then from a request token looked up in the
 * token table. Per-user info is read through cached scope objects that give null instead of
 * throwing when the user cannot be built or found, and callers then fall back to UserManager.
 * GetUserIds folds an ordered list of security filters into one id set, with exact user-name
 * lookups going through a ten-minute FusionCache keyed by the lower-cased name. Activation changes
 * saved through UserManager are followed by a security audit record.
 */
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Users;
using ZiggyCreatures.Caching.Fusion;
using LoggableAction = ZaldeTec.Core.Enums.LoggableActions.SecurityLoggableAction;
using AppUser = ZaldeTec.Database.Entities.Identity.ZaldeTecUser;

namespace ZaldeTec.Services;

/// <summary>
/// Implements both IUsersService and ICurrentUserProvider, so current-user questions and general
/// user lookups share the same HTTP context, database context and caches within one instance.
/// </summary>
public sealed class UsersService : IUsersService, ICurrentUserProvider
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly UserManager<ZaldeTecUser> _userManager;
    /// <summary>
    /// Cached info for the user of the current scope; GetCachedCurrentUserInfoAsync turns its
    /// creation and not-found exceptions into null.
    /// </summary>
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    /// <summary>
    /// Handed to each CachedCustomScopeUserInfo built in GetCachedUserInfoAsync, and also the
    /// source of the named cache held in _userIdByNameCache.
    /// </summary>
    private readonly IFusionCacheProvider _cacheProvider;
    private readonly IOptions<CurrentScopeUserInfoSettings> _currentScopeUserInfoSettings;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<UsersService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Maps lower-cased user names to user ids for filter lookups; empty results are removed right
    /// after a lookup, so only found ids stay cached.
    /// </summary>
    private readonly IFusionCache _userIdByNameCache;
    /// <summary>
    /// Opens named trace scopes around the heavier steps; each scope is disposed by a using
    /// statement when its step ends.
    /// </summary>
    private ITraceEventsLogger<TraceEventsLog> _traceLogger;
    /// <summary>
    /// Upper bound in days for the PasswordLifetime setting; IsPasswordExpired treats a value above
    /// it, like zero or a negative value, as no expiry.
    /// </summary>
    private const int MAX_VALID_PASSWORD_LIFETIME = 36524;
    /// <summary>
    /// Shared by all instances: each name-to-id entry lives ten minutes, so a cached id can stay in
    /// use for up to that long after the user's name changes.
    /// </summary>
    private static readonly FusionCacheEntryOptions UserIdByNameCacheOptions = new(TimeSpan.FromMinutes(10));

    public UsersService(ZaldeTecDatabaseContext dbContext, UserManager<ZaldeTecUser> userManager, ICachedCurrentScopeUserInfo currentScopeUserInfo, IFusionCacheProvider cacheProvider,
        IOptions<CurrentScopeUserInfoSettings> currentScopeUserInfoSettings, IStringLocalizer<SharedResource> localizer,
        IHttpContextAccessor httpContextAccessor, ILogger<UsersService> logger, IAuditService auditService, ISettingsService settingsService,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _dbContext = dbContext;
        _userManager = userManager;
        _currentScopeUserInfo = currentScopeUserInfo;
        _cacheProvider = cacheProvider;
        _currentScopeUserInfoSettings = currentScopeUserInfoSettings;
        _localizer = localizer;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _auditService = auditService;
        _settingsService = settingsService;
        _traceLogger = traceLogger;
        // Resolved once here, so every cached name lookup made through this instance uses the same
        // named cache.
        _userIdByNameCache = cacheProvider.GetCache("UserIdByName");
    }

    /// <summary>
    /// Loads all users, puts the current user first and the rest in user-name order, attaches a
    /// license type to each, then applies the license filter, the search text and paging in memory.
    /// Exceptions inside the try come back as an error result; a failure while resolving the
    /// current user id happens before the try and propagates.
    /// </summary>
    public async Task<IOperationResult<PagedList<AdminPageUserDto>>> GetPagedAllUsersAsync(int countOnPage, int page, QLicenseCore.BILicenseTypes licenseType, string searchText,
        CancellationToken cancellationToken = default)
    {
        var userId = await GetCurrentUserIdAsync();
        try
        {
            List<UserDto> users;
            using (_traceLogger.DeriveTraceEventsLogScope("Querying users paged list"))
            {
                // OrderByDescending on a bool puts true first: for users a, b, c with b current,
                // the order is b, then a and c by user name.
                users = await GetAllUsers
                    .OrderByDescending(u => u.Id == userId)
                    .ThenBy(u => u.UserName)
                    .Select(u => new UserDto(u.Id, u.UserName, u.DisplayName))
                    .ToListAsync(cancellationToken);
            }

            Dictionary<string, QLicenseCore.BILicenseTypes> licenseData;
            using (_traceLogger.DeriveTraceEventsLogScope("License data subquery executing"))
            {
                // Loads every license reference with its license in one query, not only those of
                // the users just read.
                List<UserLicenseReference> allLicenses = await _dbContext.UserLicenseReferences
                    .Include(r => r.UserLicense)
                    .ToListAsync(cancellationToken);
                // DistinctBy keeps the first reference seen for each user, so a user with several
                // references gets the type of whichever row came first; without it ToDictionary
                // would throw on a repeated user id.
                licenseData = allLicenses
                    .DistinctBy(x => x.UserId)
                    .ToDictionary(x => x.UserId, x => x.UserLicense.LicenseType);
            }

            // A user with no license reference, or with a null id, gets the enum's default value
            // as license type.
            var all = users
                .Select(u => new AdminPageUserDto(
                    u.Id,
                    u.UserName,
                    u.DisplayName,
                    u.Id is not null ? licenseData.GetValueOrDefault(u.Id, default(QLicenseCore.BILicenseTypes)) : default(QLicenseCore.BILicenseTypes)))
                .ToList();

            // Apply license type filter
            all = FilterUsersByLicenseType(all, licenseType);

            PagedList<AdminPageUserDto> pagedList;
            using (_traceLogger.DeriveTraceEventsLogScope("Client-side paging"))
            {
                // AsQueryable lets the shared search and paging helpers run over the in-memory
                // list; the search text is matched against Name only, after the license filter has
                // already narrowed the list.
                pagedList = all
                    .AsQueryable()
                    .ApplySearchFilter(new SearchTextStruct<AdminPageUserDto>(searchText, x => x.Name))
                    .ToPagedList(page, countOnPage);
            }

            return ZaldeTec.Core.Operations.OperationResult.Success(pagedList);
        }
        catch (Exception ex)
        {
            return ZaldeTec.Core.Operations.OperationResult.Error<PagedList<AdminPageUserDto>>(ex);
        }
    }

    /// <summary>
    /// Professional also admits NFR users; any other type keeps exact matches only. Passing the
    /// default type therefore keeps users with no license reference together with those whose
    /// license has that type.
    /// </summary>
    private static List<AdminPageUserDto> FilterUsersByLicenseType(List<AdminPageUserDto> users, QLicenseCore.BILicenseTypes licenseType) =>
        licenseType == QLicenseCore.BILicenseTypes.Professional
            ? users.Where(u => u.LicenseType == QLicenseCore.BILicenseTypes.Professional || u.LicenseType == QLicenseCore.BILicenseTypes.NFR).ToList()
            : users.Where(u => u.LicenseType == licenseType).ToList();

    /// <summary>
    /// A null id gives null; otherwise the name comes from the cached user info, falling back to
    /// UserManager, which gives null when no user has the id.
    /// </summary>
    public async Task<string> GetUserName(string userId)
    {
        if (userId is null)
        {
            return null;
        }

        var userInfo = await GetCachedUserInfoAsync(userId);
        if (userInfo is not null)
        {
            return userInfo.User.UserName;
        }

        return (await _userManager.FindByIdAsync(userId))?.UserName;
    }

    /// <summary>
    /// UserManager's queryable user set; nothing runs until a caller enumerates a query built on
    /// it.
    /// </summary>
    public IQueryable<AppUser> GetAllUsers => _userManager.Users;

    /// <summary>
    /// Same fallback as GetUserName: the cached info's user when the cache can build it, else a
    /// direct UserManager lookup that may return null.
    /// </summary>
    public async Task<ZaldeTecUser> GetUserByIdAsync(string userId)
    {
        var user = await GetCachedUserInfoAsync(userId);
        return user is not null ? user.User : await _userManager.FindByIdAsync(userId);
    }

    public Task<List<ZaldeTecUser>> GetUsersLikeNameAsync(string username, CancellationToken cancellationToken = default)
    {
        // username is used as a regular expression pattern, not plain text, and matches anywhere
        // in the user name ignoring case, so 'ann' finds 'Joanna'.
        return _userManager.Users.Where(x => Regex.IsMatch(x.UserName, username, RegexOptions.IgnoreCase)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Tries three sources in order, each only when the one before gives nothing: the scope's
    /// cached info, the id of the user named by the authenticated identity, then the access token
    /// from the request headers. Because GetUserIdByName hands back the name itself when no user
    /// has it, the token step runs only when the identity has no name.
    /// </summary>
    public async Task<string> GetCurrentUserIdAsync(CancellationToken cToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(UsersService) + '.' + nameof(GetCurrentUserIdAsync));
        var user = await GetCachedCurrentUserInfoAsync();
        if (user is not null)
        {
            return user.UserId;
        }

        // HttpContext is dereferenced without a null check, so this path needs a live request.
        var userId = await GetUserIdByName(_httpContextAccessor.HttpContext.User.Identity?.Name);
        if (!userId.IsNullOrEmptyString())
        {
            return userId;
        }

        var userToken = _httpContextAccessor.HttpContext.Request.Headers.GetUserToken();

        // Calls the string overload, which looks the token up in the token table.
        return await GetCurrentUserIdAsync(userToken, cToken);
    }

    public async Task<string> GetCurrentUserIdAsync(string token, CancellationToken cancellationToken = default)
    {
        // Only tokens that are not blocked match; the row is read without tracking since it is not
        // changed.
        var item = await _dbContext.EvvivioUserTokens.AsNoTracking()
            .FirstOrDefaultAsync(x => x.AccessToken == token && !x.IsBlocked, cancellationToken);

        if (item is null)
        {
            // With no matching token the id falls back to the NameIdentifier claim of the
            // request's principal, which may itself be null.
            return _httpContextAccessor.HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        return item.UserId;
    }

    /// <summary>
    /// Gives null outside a request or when the identity has no name.
    /// </summary>
    public string GetCurrentUserName() => _httpContextAccessor.HttpContext?.User.Identity?.Name;

    /// <summary>
    /// Needs an active HTTP context; unlike GetCurrentUserName there is no null check on
    /// HttpContext here.
    /// </summary>
    public ClaimsPrincipal GetCurrentUserClaimsPrincipal() => _httpContextAccessor.HttpContext.User;

    /// <summary>
    /// Only the two user-info exceptions become null; any other exception reaches the caller.
    /// </summary>
    public async Task<UserInfo> GetCachedCurrentUserInfoAsync()
    {
        try
        {
            return await _currentScopeUserInfo.GetInfoAsync();
        }
        catch (Exception ex) when (ex is CreateUserInfoException or UserNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a new CachedCustomScopeUserInfo for the given id on every call with this service's
    /// context, cache provider and settings, so reuse across calls comes from the shared cache
    /// provider. Failures to build or find the user give null.
    /// </summary>
    public async Task<UserInfo> GetCachedUserInfoAsync(string userId)
    {
        try
        {
            return await new CachedCustomScopeUserInfo(_dbContext, _cacheProvider, _currentScopeUserInfoSettings, userId, _traceLogger).GetInfoAsync();
        }
        catch (Exception ex) when (ex is CreateUserInfoException or UserNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Возвращает Id пользователя по логину
    /// </summary>
    /// <param name="userName"></param>
    /// <returns></returns>
    public async Task<string> GetUserIdByName(string userName)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(userName))
        {
            return userName;
        }

        AppUser user = null;

        try
        {
            // A database error is logged and swallowed, after which the method behaves as if no
            // user had the name.
            user = await _userManager.FindByNameAsync(userName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while retrieving user data from database");
        }

        // When no user has the name, the name itself is returned in place of an id;
        // GetCurrentUserIdAsync treats any non-empty result as final.
        return user is not null ? user.Id : userName;
    }

    public Task<List<NoteUser>> GetNoteUsersByListIds(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        // ids is used inside the query as a membership test; ids with no user are simply absent
        // from the result.
        return _userManager.Users.Where(x => ids.Contains(x.Id)).Select(x => new NoteUser(x.Id, x.UserName)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads every user into a dictionary from id to user name.
    /// </summary>
    public Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(CancellationToken cancellationToken = default) =>
        _userManager.Users.ToDictionaryAsync(k => k.Id, v => v.UserName, cancellationToken);

    public Task<Dictionary<string, string>> GetUserNamesByIdsDictionary(IEnumerable<string> userIds, CancellationToken cancellationToken = default)
    {
        // Repeated ids are removed before the query; the result has one entry per existing user.
        var uids = userIds.Distinct();
        return _userManager.Users
            .Where(x => uids.Contains(x.Id))
            .ToDictionaryAsync(k => k.Id, v => v.UserName, cancellationToken);
    }

    /// <summary>
    /// Unknown ids are left out without error; BulkUpdateInactiveFieldForUsersAsync compares the
    /// result with its input to find them.
    /// </summary>
    public Task<List<AppUser>> GetUsersByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default)
    {
        var uids = userIds.Distinct();
        return _userManager.Users.Where(x => uids.Contains(x.Id)).ToListAsync(cancellationToken);
    }

    public async Task<List<string>> GetGroupNamesByListIdsAsync(List<string> groupIds)
    {
        // Group ids are compared as text, so each input must equal the text form of the group's Id
        // exactly.
        var namesDictionary = await _dbContext.Groups
            .Where(p => groupIds.Contains(p.Id.ToString()))
            .ToDictionaryAsync(i => i.Id.ToString(), i => i.Name);

        var names = new List<string>();
        // Output follows input order with one entry per input id, repeats included; an unknown id
        // is returned as itself. For ['3', '99'] where only group 3 exists with name 'Sales', the
        // result is ['Sales', '99'].
        foreach (var groupId in groupIds)
        {
            namesDictionary.TryGetValue(groupId, out string name);
            names.Add(name ?? groupId);
        }

        return names;
    }

    public async Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIdsAsync(IEnumerable<string> userIds, CancellationToken cToken = default)
    {
        Dictionary<string, List<string>> userRolesDictionary = new();
        // Loads the matching users first, then asks UserManager for each user's roles one at a
        // time; cancellation is checked between users since GetRolesAsync takes no token.
        foreach (var user in await _userManager.Users.Where(w => userIds.Contains(w.Id)).ToArrayAsync(cToken))
        {
            cToken.ThrowIfCancellationRequested();
            userRolesDictionary[user.Id] = (await _userManager.GetRolesAsync(user)).ToList();
        }
        return userRolesDictionary;
    }

    /// <summary>
    /// Returns ids of users whose BlockedUntil is null or not later than now in UTC, that is, users
    /// not blocked at this moment; the two filters are joined with Or.
    /// </summary>
    public Task<List<string>> GetUsersWithNoBlockedLicenses(CancellationToken cancellationToken = default)
    {
        var filters = new List<SecurityFilter>
        {
            new SecurityFilter
            {
                Attribute = nameof(AppUser.BlockedUntil),
                FilterType = FilterType.lteq,
                Join = FilterJoinType.Or,
                Values = [DateTime.UtcNow.ToISODateTime()]
            },
            new SecurityFilter
            {
                Attribute = nameof(AppUser.BlockedUntil),
                FilterType = FilterType.isnull,
                Join = FilterJoinType.Or,
                Values = ["null"]
            }
        };
        var filterBuilder = new FilterBuilder();
        // FilterBuilder turns the filter list into an expression over AppUser that the Where below
        // takes.
        var expression = filterBuilder.GetExpression<AppUser>(filters, new AppUser());

        return _dbContext.Users.Where(expression).Select(x => x.Id).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// For each requested group id, returns a map from member user id to user name; a requested
    /// group with no members maps to an empty dictionary. All users are loaded, then one
    /// relationship query runs per user and only requested groups are kept.
    /// </summary>
    public async Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds)
    {
        var resultDictionary = new Dictionary<int, Dictionary<string, string>>();

        foreach (var groupId in groupIds)
        {
            // Seeding every requested key lets the ContainsKey check below skip other groups and
            // keeps empty groups in the result.
            resultDictionary[groupId] = new Dictionary<string, string>();
        }

        var users = await _userManager.Users.ToArrayAsync();

        foreach (var user in users)
        {
            var groupIdsFromDb = await _dbContext.UserGroupRelationships
                .Where(x => x.UserId == user.Id)
                .Select(x => x.GroupId)
                .ToListAsync();

            foreach (var relevantGroup in groupIdsFromDb.Where(resultDictionary.ContainsKey))
            {
                resultDictionary[relevantGroup][user.Id] = user.UserName;
            }
        }

        return resultDictionary;
    }

    /// <summary>
    /// Projects one string property of every user, named at runtime. Expression.Property throws
    /// ArgumentException when AppUser has no such property, and building the lambda fails when the
    /// property is not of type string.
    /// </summary>
    public Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = default)
    {
        var parameter = Expression.Parameter(typeof(AppUser), "x");
        var propertyAccess = Expression.Property(parameter, propertyName);
        var lambda = Expression.Lambda<Func<AppUser, string>>(propertyAccess, parameter);

        return _userManager.Users.Select(lambda).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Checks a password against the PasswordPolicySettings group and collects every failed rule,
    /// not just the first; Key is true only when no rule failed. With length 8 and digits required,
    /// 'abc' fails both and gives two messages. The password must not be null, since its Length is
    /// read first.
    /// </summary>
    public KeyValuePair<bool, List<string>> ValidatePassword(string password)
    {
        var passwordPolicySettings = _settingsService.GetSettingsByGroup<PasswordPolicySettings>();
        bool validationResult = true;
        var errors = new List<string>();
        if (password.Length < passwordPolicySettings.RequiredLength.GetValue<int>())
        {
            validationResult = false;
            errors.Add(_localizer["Passwords must be at least {0} characters.", passwordPolicySettings.RequiredLength.Value]);
        }

        if (passwordPolicySettings.RequireNonAlphanumeric.GetValue<bool>())
        {
            // All returns true for an empty string, so an empty password fails this rule;
            // non-ASCII letters count as alphanumeric here.
            if (password.All(char.IsLetterOrDigit))
            {
                validationResult = false;
                errors.Add(_localizer["Passwords must have at least one non alphanumeric character."]);
            }
        }

        if (passwordPolicySettings.RequireLowercase.GetValue<bool>())
        {
            // Only ASCII letters count, so a password whose only lowercase letter is 'é' fails
            // this rule although it passes as alphanumeric above.
            if (!password.Any(char.IsAsciiLetterLower))
            {
                validationResult = false;
                errors.Add(_localizer["Passwords must have at least one lowercase ('a'-'z')."]);
            }
        }

        if (passwordPolicySettings.RequireUppercase.GetValue<bool>())
        {
            if (!password.Any(char.IsAsciiLetterUpper))
            {
                validationResult = false;
                errors.Add(_localizer["Passwords must have at least one uppercase ('A'-'Z')."]);
            }
        }

        if (passwordPolicySettings.RequireDigit.GetValue<bool>())
        {
            if (!password.Any(char.IsAsciiDigit))
            {
                validationResult = false;
                errors.Add(_localizer["Passwords must have at least one digit ('0'-'9')."]);
            }
        }

        return new KeyValuePair<bool, List<string>>(validationResult, errors);
    }

    /// <summary>
    /// Runs the policy check first, then the same-as-current check, then the confirmation check,
    /// and reports only the first failure; policy messages are joined with spaces into one text.
    /// </summary>
    public PasswordValidationResult ValidatePassword(ChangeUserPasswordViewModel model)
    {
        var errors = ValidatePassword(model.Password);
        if (!errors.Key)
            return new PasswordValidationResult(false, "Wrong password", string.Join(' ', errors.Value));
        // Ordinal comparison, so a change in letter case alone already counts as a different
        // password.
        if (string.Equals(model.Password, model.CurrentPassword, StringComparison.Ordinal))
            return new PasswordValidationResult(false, "Same password", _localizer["NewPasswordMustBeDifferent"]);

        if (!string.Equals(model.Password, model.PasswordConfirm, StringComparison.Ordinal))
            return new PasswordValidationResult(false, "Password confirmation failed", _localizer["ConfirmPasswordErrorMessage"]);

        return new PasswordValidationResult(true, null, null);
    }

    /// <summary>
    /// Checks an edit of a user against the other users: the name and a non-empty email must not
    /// belong to another account. Like the password checks, only the first failure is returned;
    /// the result carries the audit text and the localized error.
    /// </summary>
    public PasswordValidationResult ValidateUserParameters(EditUserViewModel model)
    {
        // Compared against the normalized columns by upper-casing the input, as user creation does.
        if (_userManager.Users.Any(u => u.Id != model.Id && u.NormalizedUserName == model.Name.ToUpper()))
            return new PasswordValidationResult(false, "User name is already used", _userManager.ErrorDescriber.DuplicateUserName(model.Name).Description);

        // An empty email skips the check, so any number of users may have no email.
        if (!string.IsNullOrEmpty(model.Email) && _userManager.Users.Any(u => u.Id != model.Id && u.NormalizedEmail == model.Email.ToUpper()))
            return new PasswordValidationResult(false, "Email is already used", _localizer["EmailIsAlreadyUsedErrorMessage"]);

        return new PasswordValidationResult(true, null, null);
    }

    /// <summary>
    /// Copies the user's Identity LockoutEnd into BlockedUntil as a UTC DateTime, or null when
    /// there is no lockout end. The read and the write are two separate statements, and
    /// ExecuteUpdateAsync writes to the database directly without tracked entities; an unknown id
    /// reads null and updates no row.
    /// </summary>
    public async Task ExecuteUpdateUserBlockedUntil(string userId)
    {
        var userLockoutEnd = await GetAllUsers
            .Where(p => p.Id == userId)
            .Select(p => p.LockoutEnd)
            .FirstOrDefaultAsync();
        _ = await _dbContext.Users
            .Where(u => u.Id == userId)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.BlockedUntil, userLockoutEnd.HasValue ? userLockoutEnd.Value.UtcDateTime : null));
    }

    /// <summary>
    /// Получить список идентификаторов пользователей, отвечающих условиям фильтра безопасности
    /// </summary>
    /// <param name="securityFilters"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<HashSet<string>> GetUserIds(IEnumerable<SecurityFilter> securityFilters, CancellationToken cancellationToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("Resolving user ids by security filters");
        var userIds = new HashSet<string>();
        var isFirstFilter = true;
        foreach (var filter in securityFilters)
        {
            var join = filter.Join;
            // A missing value list is treated as empty, so a role filter with no values matches no
            // one.
            var filterValues = filter.Values ?? [];
            if (isFirstFilter)
            {
                // the first filter is always united with the empty set
                join = null;
            }

            var filterBuilder = new FilterBuilder();
            switch (filter.Attribute)
            {
                // Role names match by upper-casing the filter values against NormalizedName.
                // FilterType is not read here, so every role filter acts as membership in any
                // listed role.
                case "TypeRole":
                    var userRoleIds = await _dbContext.Roles
                        .Join(_dbContext.UserRoles, left => left.Id, right => right.RoleId, (right, left) =>
                            new
                            {
                                left.UserId,
                                right.NormalizedName
                            }).Where(x => filterValues.Select(s => s.ToUpper()).Contains(x.NormalizedName)).Select(x => x.UserId)
                        .ToListAsync(cancellationToken);

                    JoinUserIds(userIds, userRoleIds, join);

                    break;

                case "UserGroup":
                case "UserGroup.Name":
                case "UserGroup.Id":
                    // notlike is computed as all users minus the members the positive like
                    // filter selects. Users with no group relationship at all are therefore
                    // included.
                    if (filter.FilterType == FilterType.notlike)
                    {
                        // The flipped filter is built on a clone, so the caller's filter keeps its
                        // notlike type for later filters or retries.
                        var notContainsFilter = filter.Clone();
                        notContainsFilter.FilterType = FilterType.like;
                        var notContainsExpression = filterBuilder.GetExpression<UserGroupRelationship>(new List<SecurityFilter> { notContainsFilter }, new UserGroupRelationship());

                        var excludedUserIds = await _dbContext.UserGroupRelationships.Where(notContainsExpression).Select(x => x.UserId).Distinct()
                            .ToListAsync(cancellationToken);

                        // All user ids are loaded so Except can run in memory against the group
                        // members found above.
                        var allUserIds = await _dbContext.Users
                            .Select(x => x.Id)
                            .ToListAsync(cancellationToken);

                        // Except also removes repeated ids.
                        var notContainsUserIds = allUserIds.Except(excludedUserIds);
                        JoinUserIds(userIds, notContainsUserIds, join);
                    }
                    else
                    {
                        // Filters on a clone as the notlike branch does; Distinct drops users
                        // counted once per matching group.
                        var expression = filterBuilder.GetExpression<UserGroupRelationship>(new List<SecurityFilter> { filter.Clone() }, new UserGroupRelationship());
                        var userIds2 = await _dbContext.UserGroupRelationships
                            .Where(expression)
                            .Select(x => x.UserId)
                            .Distinct()
                            .ToListAsync(cancellationToken);
                        JoinUserIds(userIds, userIds2, join);
                    }

                    break;

                case "UserLicenseReference.UserLicense.LicenseType":
                    // The value list is extended on a clone, so the caller's list does not grow on
                    // each call; a Professional filter then also selects NFR users, as
                    // FilterUsersByLicenseType does.
                    var clonedFilter = filter.Clone();
                    clonedFilter.Values ??= [];
                    if (clonedFilter.Values.Contains("Professional")) clonedFilter.Values.Add("NFR");

                    // for license type need join with previous attributes
                    var expression2 = filterBuilder.GetExpression<UserLicenseReference>(new List<SecurityFilter> { clonedFilter }, new UserLicenseReference());
                    var userIdsFromDb2 = await _dbContext.UserLicenseReferences.Where(expression2).Select(x => x.UserId).ToListAsync(cancellationToken);
                    JoinUserIds(userIds, userIdsFromDb2, join);

                    break;

                // Selects users whose latest audit entry was made by one of the listed values: the
                // grouped subquery takes each entity's newest DateModified, the join keeps the
                // rows at that date, and their ModifiedBy is checked against the filter's values.
                // Several entries sharing the newest date all count. Intersecting with all user
                // ids keeps only entity ids that belong to users.
                case "UsersAuditLog.ModifiedBy":

                    var userIdsFromDb3 = await _dbContext.Users.Select(x => x.Id).ToListAsync(cancellationToken);
                    var grouped = _dbContext.UsersAuditLogs.GroupBy(ual => ual.EntityId)
                        .Select(g => new { EntityId = g.Key, DateModified = g.Max(ual => ual.DateModified) });

                    var filtered = await _dbContext.UsersAuditLogs
                        .Join(grouped, ual => new { ual.EntityId, ual.DateModified }, sub => new { sub.EntityId, sub.DateModified }, (ual, sub) => new { ual, sub })
                        .Where(res => filter.Values.Contains(res.ual.ModifiedBy))
                        .Select(res => res.ual.EntityId)
                        .ToListAsync(cancellationToken);

                    var uids = userIdsFromDb3.Intersect(filtered);
                    JoinUserIds(userIds, uids, join);

                    break;

                // Name filters of type like or eq go through the cached lookup instead of
                // FilterBuilder, so a like value is resolved as an exact, case-insensitive name
                // match and not as a pattern.
                case var _ when IsUserNameIdLookupFilter(filter):
                    var cachedUserIds = await GetUserIdsByNamesCachedAsync(filter, cancellationToken);
                    JoinUserIds(userIds, cachedUserIds, join);
                    break;

                default:
                    // Any other attribute becomes an expression over AppUser; this branch passes
                    // the filter itself rather than a clone.
                    var expression4 = filterBuilder.GetExpression<AppUser>(new List<SecurityFilter> { filter }, new AppUser());
                    var userIds4 = await _dbContext.Users.Where(expression4).Select(x => x.Id).ToListAsync(cancellationToken);
                    JoinUserIds(userIds, userIds4, join);
                    break;
            }

            // Cleared after the first filter whatever its attribute, so only that filter has its
            // Join ignored.
            isFirstFilter = false;
        }

        return userIds;
    }

    /// <summary>
    /// Matches UserName filters of type like or eq with at least one value, unless some value is
    /// exactly '*'; like ['Ann', '*'] falls through to FilterBuilder. A null Values list does not
    /// match the property pattern.
    /// </summary>
    private static bool IsUserNameIdLookupFilter(SecurityFilter filter) =>
        filter is
        {
            Attribute: nameof(AppUser.UserName),
            FilterType: FilterType.like or FilterType.eq,
            Values.Count: > 0
        } && !filter.Values.Contains("*");

    /// <summary>
    /// For eq only the first value is looked up, for like every value; empty names are skipped and
    /// unfound names add nothing. Two values differing only in case give the same id twice, which
    /// the caller's set absorbs.
    /// </summary>
    private async Task<List<string>> GetUserIdsByNamesCachedAsync(SecurityFilter filter, CancellationToken cancellationToken)
    {
        var userIds = new List<string>();
        if (filter.Values is null)
        {
            return userIds;
        }

        var names = (filter.FilterType != FilterType.eq ? filter.Values : filter.Values.Take(1))
            .Where(name => !string.IsNullOrEmpty(name))
            .ToList();
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("Resolving user ids by names using cache",
            string.Create(CultureInfo.InvariantCulture, $"Attribute: '{filter.Attribute}'; filter type: '{filter.FilterType}'; names count: {names.Count}"));
        for (var i = 0; i < names.Count; i++)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope("Resolving user id by name using cache",
                string.Create(CultureInfo.InvariantCulture, $"Lookup: {i + 1}/{names.Count}"));

            // Lookups run one after another, with at most one database query for each name that is
            // not cached.
            var (userId, factoryExecuted) = await GetUserIdByNameCachedAsync(names[i], cancellationToken);
            var found = !string.IsNullOrEmpty(userId);
            scope.Log($"Factory executed: {factoryExecuted}; user found: {found}");
            if (found)
            {
                userIds.Add(userId);
            }
        }

        return userIds;
    }

    private async Task<(string UserId, bool FactoryExecuted)> GetUserIdByNameCachedAsync(string userName, CancellationToken cancellationToken)
    {
        var normalizedUserName = NormalizeUserNameForCache(userName);
        var cacheKey = GetUserIdByNameCacheKey(normalizedUserName);
        var factoryExecuted = false;
        // GetOrSetAsync runs the factory only on a cache miss; the flag records whether it ran,
        // for the trace log.
        var userId = await _userIdByNameCache.GetOrSetAsync<string>(
            cacheKey,
            async (_, token) =>
            {
                factoryExecuted = true;
                return await GetUserIdByNormalizedUserNameAsync(normalizedUserName, token);
            },
            options: UserIdByNameCacheOptions,
            token: cancellationToken);

        // A miss would otherwise stay cached as null for ten minutes; removing it lets a user
        // created in the meantime be found on the next lookup.
        if (string.IsNullOrEmpty(userId))
        {
            await _userIdByNameCache.RemoveAsync(cacheKey, token: cancellationToken);
        }

        return (userId, factoryExecuted);
    }

    /// <summary>
    /// Compares the lower-cased stored name with the already lower-cased key, so case never decides
    /// a match; a user with no name never matches.
    /// </summary>
    private Task<string> GetUserIdByNormalizedUserNameAsync(string normalizedUserName, CancellationToken cancellationToken) =>
        _dbContext.Users
            .AsNoTracking()
            .Where(user => user.UserName != null && user.UserName.ToLower() == normalizedUserName)
            .Select(user => user.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Lower-invariant folding makes 'Ann' and 'ANN' share one cache key and one database lookup.
    /// </summary>
    private static string NormalizeUserNameForCache(string userName) => userName.ToLowerInvariant();

    /// <summary>
    /// For 'ann' the key is 'users:id-by-name:ann'.
    /// </summary>
    private static string GetUserIdByNameCacheKey(string normalizedUserName) => $"users:id-by-name:{normalizedUserName}";

    /// <summary>
    /// And intersects; Or and null both union, and the default branch also unions for any other
    /// enum value.
    /// </summary>
    private static void JoinUserIds(HashSet<string> userIds, IEnumerable<string> joinableUserIds, FilterJoinType? joinType)
    {
        switch (joinType)
        {
            case FilterJoinType.And:
                userIds.IntersectWith(joinableUserIds);
                break;

            case FilterJoinType.Or:
                userIds.UnionWith(joinableUserIds);
                break;

            default:
                userIds.UnionWith(joinableUserIds);
                break;
        }
    }

    /// <summary>
    /// A user holding several such license references appears once per reference.
    /// </summary>
    public async Task<IList<string>> UsersWithProLicense()
    {
        // NFR counts as Professional, and only licences in force (Valid) count.
        return await _dbContext.UserLicenseReferences
            .Include(i => i.UserLicense)
            .Where(f => (f.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Professional || f.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.NFR)
                        && f.UserLicense.LicenseStatus == QLicenseCore.LicenseStatus.Valid)
            .Select(f => f.UserId)
            .ToListAsync();
    }

    /// <summary>
    /// Same Professional-or-NFR, Valid-only rule as UsersWithProLicense, asked for one user.
    /// </summary>
    public Task<bool> UserIsActivePro(string userId)
    {
        return _dbContext.UserLicenseReferences
            .Include(i => i.UserLicense)
            .AnyAsync(f => f.UserId == userId && (f.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Professional || f.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.NFR)
                                              && f.UserLicense.LicenseStatus == QLicenseCore.LicenseStatus.Valid);
    }

    /// <summary>
    /// Professional and NFR licenses do not count here.
    /// </summary>
    public Task<bool> UserHasActiveBaseLicense(string userId)
    {
        // Only a Free licence in force (Valid) counts as the base license.
        return _dbContext.UserLicenseReferences
            .Include(i => i.UserLicense)
            .AnyAsync(f => f.UserId == userId
                           && f.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Free
                           && f.UserLicense.LicenseStatus == QLicenseCore.LicenseStatus.Valid);
    }

    /// <summary>
    /// Sets IsActive on many users. Each unknown id gets an error audit record, and NotFound is
    /// returned only when none of the ids exist. Every found user is saved and audited as Success,
    /// with an empty change list when the flag already had the requested value.
    /// </summary>
    public async Task<IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds, bool isActive, CancellationToken cancellationToken = default)
    {
        try
        {
            var users = await GetUsersByIdsAsync(usersIds, cancellationToken);
            // Repeated ids in the input are queried once but checked once per copy here, so an
            // unknown id repeated twice gets two audit records.
            var notFoundUsersIds = usersIds.Where(id => !users.Select(x => x.Id).Contains(id)).ToList();
            if (notFoundUsersIds.Any())
            {
                foreach (var id in notFoundUsersIds)
                {
                    await _auditService.AddSecurityAuditRecordAsync(LoggableAction.UserEdited, ImportanceLevel.Error, "User",
                        operationObjectName: null, operationObjectAddress: id, changedParametersData: null, operationResult: "Failed",
                        message: "User is not found");
                }

                if (!users.Any())
                {
                    return ZaldeTec.Core.Operations.OperationResult.NotFound(_localizer["UserIsNotFound"].ToString());
                }
            }

            foreach (var user in users)
            {
                List<ChangedParameterRecord> changedParameters = [];
                if (user.IsActive != isActive)
                {
                    changedParameters.Add(new ChangedParameterRecord
                    {
                        ParameterName = "IsActive",
                        OldValue = $"{user.IsActive}",
                        NewValue = $"{isActive}"
                    });
                    user.IsActive = isActive;
                }

                _ = await _userManager.UpdateAsync(user);
                await _auditService.AddSecurityAuditRecordAsync(LoggableAction.UserEdited, ImportanceLevel.Info, "User",
                    operationObjectName: user.UserName, operationObjectAddress: user.Id, changedParameters, operationResult: "Success",
                    message: "User was edited");
            }

            return ZaldeTec.Core.Operations.OperationResult.Success();
        }
        catch (Exception e)
        {
            // An exception ends the loop; users saved before it stay saved, and the error comes
            // back as a result instead of being thrown.
            _logger.LogError(e, "An error occured while updating users");
            return ZaldeTec.Core.Operations.OperationResult.Error<string>(e);
        }
    }

    /// <summary>
    /// Compares the current user name with 'admin' case-sensitively; a null name gives false.
    /// </summary>
    public bool IsUserAdmin() => GetCurrentUserName() == "admin";

    /// <summary>
    /// Names of the users that hold a reference to one of the given connectors, each name once.
    /// </summary>
    public async Task<List<string>> GetUserNamesLinkedToConnectorsAsync(IEnumerable<int> connectorIds, CancellationToken cancellationToken = default)
    {
        // Copied once into an array so the query is given a fixed id list.
        var ids = connectorIds.ToArray();

        // Distinct gives each name once even when a user links several of the connectors.
        return await _dbContext.Users
            .Join(_dbContext.UserConnectorReferences.Where(r => ids.Contains(r.Connector.Id)),
                u => u.Id, r => r.UserId, (u, r) => u.UserName)
            .Distinct()
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Active LDAP-linked users named in <paramref name="userNames"/> whose id is not in
    /// <paramref name="userIds"/> (names compare case-insensitively).
    /// </summary>
    public async Task<List<AppUser>> GetUsersNotInSidListAsync(IEnumerable<string> userNames, IEnumerable<string> userIds, CancellationToken cancellationToken = default)
    {
        // Names are lower-cased here and compared with the lower-cased stored name; a null entry
        // in userNames throws here, while a null list means no names and so no result.
        var names = (userNames ?? []).Select(n => n.ToLower()).Distinct().ToArray();
        // Null ids are dropped; a null userIds list means no user is excluded by id.
        var ids = (userIds ?? []).Where(id => id is not null).ToArray();

        return await _dbContext.Users
            .Where(u => names.Contains(u.UserName.ToLower()) && !ids.Contains(u.Id) && u.IsActive &&
                        _dbContext.UserConnectorReferences.Any(r => r.UserId == u.Id && r.Connector.Type == ZaldeTec.Database.Models.Enums.UserConnectorType.Ldap))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Deactivates one user and writes a security audit record naming who deactivated it.
    /// </summary>
    public async Task<IOperationResult> DeactivateUserAsync(string userId, string deactivatedBy, CancellationToken cancellationToken = default)
    {
        // An unknown id gives NotFound; an already inactive user returns Success without saving or
        // auditing, so repeated calls audit only once.
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            return ZaldeTec.Core.Operations.OperationResult.NotFound(_localizer["UserIsNotFound"].ToString());
        }

        if (!user.IsActive)
        {
            return ZaldeTec.Core.Operations.OperationResult.Success();
        }

        user.IsActive = false;
        _ = await _userManager.UpdateAsync(user);

        _logger.LogWarning("The user \"{userName}\" was deactivated by {deactivatedBy}.", user.UserName, deactivatedBy);
        await _auditService.AddSecurityAuditRecordAsync(LoggableAction.UserEdited, ImportanceLevel.Info, "User",
            operationObjectName: user.UserName, operationObjectAddress: user.Id,
            [new ChangedParameterRecord { ParameterName = "IsActive", OldValue = $"{true}", NewValue = $"{false}" }],
            operationResult: "Success", message: $"User was deactivated by {deactivatedBy}");

        return ZaldeTec.Core.Operations.OperationResult.Success();
    }

    /// <summary>
    /// Expiry applies only when PasswordLifetime is between 1 and the upper bound; the password is
    /// expired when the last change date from the user's claims plus that many days is before the
    /// current UTC time. Lifetime 90 with a change 100 days ago gives true; no recorded change date
    /// gives false.
    /// </summary>
    public async Task<bool> IsPasswordExpired(AppUser user)
    {
        var passwordPolicy = _settingsService.GetSettingsByGroup<PasswordPolicySettings>();
        var passwordLifetime = passwordPolicy.PasswordLifetime.GetValue<int>();

        if (passwordLifetime <= 0 || passwordLifetime > MAX_VALID_PASSWORD_LIFETIME)
        {
            return false;
        }

        var claimsHelper = new UserClaimsHelper(_userManager, user);
        var lastPasswordChangeDateClaim = await claimsHelper.GetLastPasswordChangeDateClaim();

        return lastPasswordChangeDateClaim.HasValue && lastPasswordChangeDateClaim.Value.AddDays(passwordLifetime) < DateTime.UtcNow;
    }

    /// <summary>
    /// The account whose user name is 'admin', or null when none exists.
    /// </summary>
    public Task<AppUser> GetAdminUser() => _userManager.FindByNameAsync("admin");

    /// <summary>
    /// True only when an 'admin' account exists and its id equals userId; unlike the parameterless
    /// overload, this checks the given id rather than the current user's name.
    /// </summary>
    public async Task<bool> IsUserAdmin(string userId)
    {
        var admin = await _userManager.FindByNameAsync("admin");
        var adminExists = admin is not null;
        var adminInfo = admin is not null ? $"Admin id: {admin.Id}" : $"None info";

        _logger.LogDebug($"User Id:{userId}. Admin info: {adminInfo}");

        return adminExists && admin.Id == userId;
    }

    /// <summary>
    /// Row shape for the first query of GetPagedAllUsersAsync, before license types are attached.
    /// </summary>
    private record UserDto(string Id, string UserName, string DisplayName);
}
