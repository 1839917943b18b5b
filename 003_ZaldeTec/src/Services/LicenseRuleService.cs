/*
 * Keeps license rules and hands out licenses to the users each rule's security filter selects.
 * Rules are created, listed, read, edited and deleted here, with access checks on reads and an
 * audit record on edits. To grant licenses, a rule's UserFilter is turned into user ids by
 * GetUserIds and passed to ILicensesService.LicenseAllocation together with the rule's license
 * type and id. When several rules compete for one user, they are usually tried from the highest
 * LicenseType value down, and the first rule that matches wins. The ManageLicenseAsync overloads
 * react to users being added, changed or deleted, or joined to groups, and skip any user whose
 * current license reference has no issuing rule.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.License;
using QLicenseCore;
using System.Data.Common;
using System.Linq.Expressions;

namespace ZaldeTec.Services;

public sealed class LicenseRuleService : ILicenseRuleService
{
    /// <summary>
    /// Shared by every method. Entities loaded with FindAsync stay tracked, which lets UpdateAsync
    /// and DeleteAsync save them without attaching them first. Rule lists that are only read use
    /// AsNoTracking.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    private readonly ILicensesService _licensesService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<LicenseRuleService> _logger;
    private readonly IUsersService _usersService;
    private readonly IMapper _mapper;
    private readonly IAdminAccessRelationshipsService _adminAccessService;
    private readonly IAuditService _auditService;

    public LicenseRuleService(ZaldeTecDatabaseContext db, IStringLocalizer<SharedResource> localizer, IUsersService usersService,
                              IAdminAccessRelationshipsService adminAccessService, IMapper mapper,
                              ILicensesService licensesService, ILogger<LicenseRuleService> logger, IAuditService auditService)
    {
        _db = db;
        _localizer = localizer;
        _usersService = usersService;
        _mapper = mapper;
        _licensesService = licensesService;
        _logger = logger;
        _adminAccessService = adminAccessService;
        _auditService = auditService;
    }

    /// <summary>
    /// Grants one user a license from the first rule whose filter includes the user, then returns
    /// true. Returns false when no rule matches or when allocation throws. With null rules it loads
    /// the enabled rules that are not for new users only, highest LicenseType first. Example: if
    /// rules X and Y both match in that order, only X allocates.
    /// </summary>
    public async Task<bool> AddLicenseToUser(string userId, IList<LicenseRule>? rules = null, CancellationToken cToken = default)
    {
        var addRule = false;
        try
        {
            if (rules == null)
                rules = await _db.LicenseRules.AsNoTracking()
                                              .OrderByDescending(x => x.LicenseType)
                                              .Where(x => x.Enable && !x.ApplyToNewUserOnly)
                                              .ToListAsync(cToken);
            foreach (var rule in rules)
            {
                // Passes false, so users who already hold a non-Base license still count as
                // matches. Blocked users are still removed.
                var users = await GetUserIds(rule.UserFilter,false, cToken);
                if (users.Contains(userId))
                {
                    var filter = new LicenseAllocationViewModel()
                    {
                        Users = new List<string>()
                        {
                            userId
                        }
                    };
                    await _licensesService.LicenseAllocation(filter, rule.LicenseType, rule.Id, cToken: cToken);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());

            // Cancellation is logged and rethrown. Every other exception is swallowed, and the
            // method then returns false.
            if(e is OperationCanceledException)
                throw;
        }

        return addRule;
    }

    /// <summary>
    /// Works out the target license for a batch of users across all applicable rules, then
    /// allocates Base and Pro licenses in two calls, each carrying a map of user id to rule id.
    /// </summary>
    public async Task<bool> AddLicenseToUsers(List<string> users)
    {
        var addRule = false;
        try
        {
            var rules = await _db.LicenseRules.AsNoTracking()
                                              .OrderByDescending(x => x.LicenseType)
                                              .Where(x => x.Enable && !x.ApplyToNewUserOnly)
                                              .ToListAsync();

            var usersToBase = new Dictionary<string, int>();
            var usersToPro = new Dictionary<string, int>();

            foreach (var rule in rules)
            {
                // Calls the users service directly instead of this class's GetUserIds, so
                // blocked-license users are not filtered out at this step.
                var ruleUsers = await _usersService.GetUserIds(rule.UserFilter);
                var unlicensedUsers = ruleUsers.Intersect(users);
                
                foreach (var ruleUser in unlicensedUsers)
                {
                    // Any type other than Base is grouped under Pro. TryAdd keeps the first rule
                    // seen per user and type. Because rules are sorted by type, a user matched by
                    // two Pro rules keeps the earlier one, and a user can land in both
                    // dictionaries.
                    if (rule.LicenseType == BILicenseTypes.Base)
                    {
                        usersToBase.TryAdd(ruleUser, rule.Id);
                    }
                    else
                    {
                        usersToPro.TryAdd(ruleUser, rule.Id);
                    }
                }
            }

            await AllocateLicenseAsync(usersToBase, BILicenseTypes.Base);
            await AllocateLicenseAsync(usersToPro, BILicenseTypes.Pro);
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }

        return addRule;
    }

    /// <summary>
    /// Does nothing for a null or empty map. Otherwise it allocates the given type to every key and
    /// passes a null rule id, so the map supplies the rule for each user. The allocation result is
    /// then logged with the type.
    /// </summary>
    public async Task AllocateLicenseAsync(Dictionary<string,int> users, BILicenseTypes type)
    {
        if (users.IsNullOrEmpty())
            return;

        var filter = new LicenseAllocationViewModel
        {
            Users = users.Keys.ToList()
        };

        var result = await _licensesService.LicenseAllocation(filter, type, null, users, cToken : default);
        _logger.LogError("Выдача {Type} лицензий при удалении правила {Errors}", type.GetEnumDescriptionOrName(), result.Result);
    }

    /// <summary>
    /// Reads the first license reference for the user. Licensed is true when one exists, and
    /// LicenseRuleId is its issuing rule, which may be null.
    /// </summary>
    public async Task<LicenseStatusDTO> LicenseStatus(string userId)
    {
        var exist = await _db.UserLicenseReferences.AsNoTracking()
                                                   .FirstOrDefaultAsync(x => x.UserId == userId);
        if (exist == null)
            return new LicenseStatusDTO(false, null);
        
        return new LicenseStatusDTO(true, exist.IssuedRuleId);
    }

    /// <summary>
    /// Rejects a duplicate name. Otherwise it stamps the owner and UTC creation time, saves the
    /// rule, and then allocates licenses if the rule is enabled and applies to existing users.
    /// </summary>
    public async Task<IOperationResult<LicenseRule>> CreateAsync(LicenseRule entity, CancellationToken token = default)
    {
        var existingEntity = await _db.LicenseRules.AnyAsync(a => a.Name == entity.Name, cancellationToken: token);

        if (existingEntity)
            return OperationResult.Error<LicenseRule>(new ArgumentException(_localizer["RuleNameAlreadyExist", entity.Name]));

        entity.OwnerId = await _usersService.GetCurrentUserIdAsync();
        entity.DateCreated = DateTime.UtcNow;

        // Resolved before saving, with exceptLicensedUsers true, so users already holding a
        // non-Base license are not offered this rule.
        var users = await GetUserIds(entity.UserFilter, true);

        await _db.LicenseRules.AddAsync(entity, token);
        // The save must come first so entity.Id exists for LicenseAllocation. The rule stays saved
        // even when the allocation below reports an error.
        await _db.SaveChangesAsync(token);

        if (users.Count > 0 && !entity.ApplyToNewUserOnly && entity.Enable)
        {
            var filter = new LicenseAllocationViewModel() { Users = users.ToList() };
            var result = await _licensesService.LicenseAllocation(filter, entity.LicenseType, entity.Id);

            // Only NotFound and Exception statuses become failures; any other status falls through
            // to success. The exception message is used when present, otherwise the resource key
            // text.
            switch (result.Status)
            {
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<LicenseRule>();
                case StatusOperation.Exception:
                    return OperationResult.Error<LicenseRule>(new LicenseNotAllocateToUser(result.Exception?.Message ?? "UserRolesDoNotAllowToAllocateThisLicense"));
            }
        }

        return OperationResult.Success(entity);
    }

    /// <summary>
    /// Logs the user count and any allocation errors for a rule. A null error list logs nothing at
    /// all.
    /// </summary>
    private void LogErrors(LicenseRule entity, HashSet<string> users, IEnumerable<string>? allocationErrors)
    {
        if (allocationErrors == null)
            return;

        _logger.LogError("Users count {Count}", users.Count.ToString());

        if (allocationErrors.Count() > 0)
            _logger.LogError("Аллокации лицензий по правилу {Id} {Errors}", entity.Id, allocationErrors);
    }

    /// <summary>
    /// Removes the rule by primary key. Existing license references are not touched here.
    /// </summary>
    public async Task<IOperationResult<LicenseRule>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        var existing = await _db.LicenseRules.FindAsync(new object[] { id }, cToken);

        if (existing == null)
            return OperationResult.NotFound(existing);
        
        _db.LicenseRules.Remove(existing);
        await _db.SaveChangesAsync(cToken);
        
        return OperationResult.Success(existing);
    }

    /// <summary>
    /// Requires read access to the license rules page. It pages the rules newest first after the
    /// request's search, ordering and filter are applied.
    /// </summary>
    public async Task<OperationResult<PagedList<LicenseRule>>> GetPageAsync(LicenseRulePageRequest request)
    {
        var isAccessible = await _adminAccessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Read);
        if (!isAccessible)
            return OperationResult.AccessDenied<PagedList<LicenseRule>>(new Exception(_localizer["AccessDenied"].ToString()), null);

        var result = await _db.LicenseRules.OrderByDescending(x => x.DateCreated)
                              .ApplySearchFilter(request, true)
                              .ApplyOrdering(request)
                              .ApplyFilter(request)
                              .ToPagedListAsync(request);

        // Filters are replaced in the returned page through SecurityFilterHelper. This method does
        // not save them.
        foreach (var rule in result.Data.Where(p => p.UserFilter != null && p.UserFilter.Any()))
        {
            rule.UserFilter = await SecurityFilterHelper.GetUpdatedUserFiltersAsync(_usersService, rule.UserFilter);
        }
        return OperationResult.Success(result);
    }

    public async Task<OperationResult<LicenseRule>> GetAsync(int id, CancellationToken token = default)
    {
        var isAccessible = await _adminAccessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Read);
        if (!isAccessible)
            return OperationResult.AccessDenied<LicenseRule>(new Exception(_localizer["AccessDenied"].ToString()), null);

        var existingEntity = await _db.LicenseRules.FindAsync(new object[] { id }, token);

        if (existingEntity is null)
            return OperationResult.NotFound(new Exception(_localizer["NotFound"].ToString()));

        return OperationResult.Success(existingEntity);
    }

    /// <summary>
    /// Returns the ids matched by the filters, limited to users without blocked licenses. When
    /// exceptLicensedUsers is true, users with any non-Base license reference are also removed.
    /// Example: filter gives {a,b,c}, unblocked users are {a,b}, and b holds Pro, so the result is
    /// {a}.
    /// </summary>
    public async Task<HashSet<string>> GetUserIds(List<SecurityFilter>? filters, bool exceptLicensedUsers = true, CancellationToken cToken = default)
    {
        var usersNoBlock = await _usersService.GetUsersWithNoBlockedLicenses(cToken);
        var filteredUsers = await _usersService.GetUserIds(filters, cToken);
            filteredUsers = filteredUsers.Intersect(usersNoBlock).ToHashSet();

        if (exceptLicensedUsers)
        {
            var licensedUsers = await _db.UserLicenseReferences.Where(x => x.UserLicense.LicenseType != BILicenseTypes.Base)
                                         .Select(x => x.UserId).ToListAsync(cToken);
    
            return filteredUsers.Except(licensedUsers).ToHashSet();
        }

        return filteredUsers;
    }

    /// <summary>
    /// Lists only the fields whose string forms differ, as name, old value, new value. Example:
    /// Enable true to false yields ("Enable", "True", "False").
    /// </summary>
    private static List<ChangedParameterRecord> GetChangeParameters(LicenseRule licenseRule, LicenseRuleRequest licenseRuleRequest)
    {
        List<(string, string, string)> changes = [
            (nameof(licenseRuleRequest.Name), licenseRule.Name, licenseRuleRequest.Name),
            (nameof(licenseRuleRequest.Description), licenseRule.Description, licenseRuleRequest.Description),

            (nameof(licenseRuleRequest.Enable), licenseRule.Enable.ToString(), licenseRuleRequest.Enable.ToString()),
            (nameof(licenseRuleRequest.LicenseType), licenseRule.LicenseType.GetEnumDescriptionOrName(), licenseRuleRequest.LicenseType.GetEnumDescriptionOrName()),
            (nameof(licenseRuleRequest.UserFilter), SecurityFilterHelper.SecurityFiltersAsString(licenseRule.UserFilter), SecurityFilterHelper.SecurityFiltersAsString(licenseRuleRequest.UserFilter)),
            (nameof(licenseRuleRequest.ApplyToNewUserOnly), licenseRule.ApplyToNewUserOnly.ToString(), licenseRuleRequest.ApplyToNewUserOnly.ToString())
        ];
        List<ChangedParameterRecord> parameters = [];

        // String inequality is ordinal and handles nulls, so a null-to-empty Description change is
        // also recorded.
        foreach (var (name, oldVal, newVal) in changes)
            if (oldVal != newVal)
                parameters.Add(new ChangedParameterRecord(name, oldVal, newVal));

        return parameters;
    }

    /// <summary>
    /// Applies the request to the stored rule and saves it, then allocates the rule's license to
    /// matching users who don't already hold it through this rule. Every outcome after the lookup
    /// writes a security audit record.
    /// </summary>
    public async Task<IOperationResult<LicenseRule>> UpdateAsync(int id, LicenseRuleRequest entity, CancellationToken token = default)
    {
        var existing = await _db.LicenseRules.FindAsync(new object[] { id }, token);
        SecurityLoggableAction saveAction = SecurityLoggableAction.LicenseRuleEdited;
        if (existing == null)
        {
            await _auditService.AddSecurityAuditRecordAsync(saveAction, ImportanceLevel.Info, nameof(LicenseRule), null, null, null
                , "Failed", "LicenseRule is not found");

            return OperationResult.NotFound<LicenseRule>();
        }

        // Must run before Map, because mapping overwrites the old values that the comparison
        // needs.
        var changeParams = GetChangeParameters(existing, entity);
        
        _mapper.Map(entity, existing);

        existing.ModifiedBy = await _usersService.GetUserName(await _usersService.GetCurrentUserIdAsync());
        existing.DateModified = DateTime.UtcNow;

        _db.LicenseRules.Update(existing);
        // The edit is saved before allocation, so an allocation failure below returns an error
        // while the changes remain stored.
        await _db.SaveChangesAsync(token);

        var users = await GetUserIds(entity.UserFilter, false);

        var licensedUsers = await _db.UserLicenseReferences
            .Include(x => x.UserLicense)
            .Where(x => x.IssuedRuleId == existing.Id)
            .Select(x => new LicensedUsersDTO(x.UserId, x.UserLicense.LicenseType))
            .ToListAsync(token);
        var type = existing.LicenseType;

        // Removes users who already hold this rule's current type through this rule. Example:
        // filter gives {a,b,c}; a has a reference from this rule with the same type, and b has one
        // with a different type; the result is {b,c}, so b is re-allocated after a type change.
        var usersForLicense = users.ToList();
        foreach (var user in licensedUsers)
        {
            if(users.Contains(user.UserId) && user.LicenseType == type)
                usersForLicense.Remove(user.UserId);
        }

        if (existing.Enable && usersForLicense.Count > 0 && !existing.ApplyToNewUserOnly)
        {
            var filter = new LicenseAllocationViewModel() { Users = usersForLicense };
            var result = await _licensesService.LicenseAllocation(filter, existing.LicenseType, existing.Id);

            if (result.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(saveAction, ImportanceLevel.Info, nameof(LicenseRule), existing.Name, existing.Id.ToString()
                    , changeParams, "Failed", $"LicenseRule is not found");
                return OperationResult.NotFound<LicenseRule>();
            }
            else if (result.Result.Count > 0)
            {
                await _auditService.AddSecurityAuditRecordAsync(saveAction, ImportanceLevel.Info, nameof(LicenseRule), existing.Name, existing.Id.ToString()
                    , changeParams, "Failed", $"User roles do not allow to allocate this license");
                return OperationResult.Error<LicenseRule>(new LicenseNotAllocateToUser("UserRolesDoNotAllowToAllocateThisLicense"));
            }
        }

        await _auditService.AddSecurityAuditRecordAsync(saveAction, ImportanceLevel.Info, nameof(LicenseRule), existing.Name, existing.Id.ToString()
            , changeParams, "Success", "License rule was edited");
        return OperationResult.Success(existing);
    }

    /// <summary>
    /// For each given rule, allocates only to matching users who have no license reference of any
    /// type yet. The allocation results are not checked.
    /// </summary>
    public async Task UpdateUsersRules(List<LicenseRule> entityList)
    {
        var usersWithLicenseIds = await _db.UserLicenseReferences
                                           .Include(x => x.UserLicense)
                                           .Select(x => x.UserId)
                                           .ToListAsync();

        foreach (var entity in entityList)
        {
            var users = (await GetUserIds(entity.UserFilter, false))
                        .Where(user => !usersWithLicenseIds.Contains(user))
                        .ToList();

            if (users.Count > 0)
            {
                var filter = new LicenseAllocationViewModel() { Users = users };
                await _licensesService.LicenseAllocation(filter, entity.LicenseType, entity.Id);
            }
        }
    }
    
    /// <summary>
    /// Requires read access to both the logs page and the license rules page. The second check is
    /// awaited only if the first one passes.
    /// </summary>
    public async Task<OperationResult<PagedList<LicenseTypeViewRecord>>> GetLicensesTypes()
    {
        var isAccessible = await _adminAccessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read);
        isAccessible = isAccessible && await _adminAccessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Read);
        if (!isAccessible)
            return OperationResult.AccessDenied<PagedList<LicenseTypeViewRecord>>(new Exception(_localizer["AccessDenied"].ToString()), null);

        return OperationResult.Success(LicensesTypesList);
    }


    /// <summary>
    /// Skips users licensed without an issuing rule. Added users get rules through
    /// AllocateLicenseToUserAsync. Changed users are handled only when they have no license
    /// reference. Deleted users have their licenses collected.
    /// </summary>
    public async Task ManageLicenseAsync(ZaldeTecUser user, ChangeType changeType, bool isNeedAllRules, CancellationToken cToken = default)
    {
        var licenseStatus = await LicenseStatus(user.Id);
        if (licenseStatus.Licensed && licenseStatus.LicenseRuleId == null)
            return;

        switch (changeType)
        {
            case ChangeType.Added:
            {
                await AllocateLicenseToUserAsync(user, isNeedAllRules, cToken);

                break;
            }
            case ChangeType.Modified:
            {
                // Because of the early return above, a null rule id here means the user has no
                // license reference. A user who already holds a rule-issued license is left
                // unchanged.
                if (licenseStatus.LicenseRuleId == null)
                {
                    //Для новых пользователей лицензии не размножаем по всем правилам
                    if (!user.LastLoginDate.HasValue)
                    {
                        await AllocateLicenseToUserAsync(user, isNeedAllRules, cToken);
                    }
                    else
                    {
                        await AddLicenseToUser(user.Id, cToken : cToken);
                    }
                }

                break;
            }
            case ChangeType.Deleted:
            {
                await _licensesService.LicenseCollector(new List<string> {user.Id}, false, cToken);

                break;
            }
        }
    }

    /// <summary>
    /// Loads enabled rules, highest LicenseType first. Rules for new users only are included only
    /// when isNeedAllRules is true. The user then receives the first matching one.
    /// </summary>
    private async Task AllocateLicenseToUserAsync(ZaldeTecUser user, bool isNeedAllRules, CancellationToken cToken = default)
    {
        var rules = await _db.LicenseRules.AsNoTracking()
                             .OrderByDescending(x => x.LicenseType)
                             .Where(x => x.Enable && (isNeedAllRules ||
                                                      !isNeedAllRules && !x.ApplyToNewUserOnly))
                             .ToListAsync(cToken);

        await AddLicenseToUser(user.Id, rules, cToken);
    }

    /// <summary>
    /// Added users each go through AddLicenseToUser with the default rule set and no status check.
    /// Deleted users are collected in one call. Any other change type does nothing.
    /// </summary>
    public async Task ManageLicenseAsync(IEnumerable<ZaldeTecUser> users, ChangeType changeType)
    {
        var userIds = users.Select(u => u.Id);
        switch (changeType)
        {
            case ChangeType.Added:
            {                
                foreach (var user in users)
                {
                    await AddLicenseToUser(user.Id);
                }

                break;
            }
            case ChangeType.Deleted:
            {
                await _licensesService.LicenseCollector(userIds.ToList(), false);

                break;
            }
        }
    }

    /// <summary>
    /// Only additions are handled. The database keeps only rules whose UserFilter JSON contains an
    /// entry with a UserGroup.Name or UserGroup.Id attribute, since other rules can't be affected
    /// by group membership.
    /// </summary>
    public async Task ManageLicenseAsync(IEnumerable<UserGroupRelationship> userGroupRelationships, ChangeType changeType, CancellationToken cToken = default)
    {
        switch (changeType)
        {
            case ChangeType.Added:
            {
                var rules = await _db.LicenseRules
                                     .Where(x => x.Enable && !x.ApplyToNewUserOnly
                                                          && (EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]")
                                                              || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]")))
                                     .OrderByDescending(x => x.LicenseType)
                                     .ToListAsync(cToken);

                foreach (var relationship in userGroupRelationships)
                {
                    var existingLicense = await LicenseStatus(relationship.UserId);

                    // A user licensed with no issuing rule keeps that license.
                    if (existingLicense is { Licensed: true, LicenseRuleId: null })
                        continue;

                    await AddLicenseToUser(relationship.UserId, rules, cToken);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Uses every enabled rule, including those for new users only. With no ordering, the first
    /// matching rule is whichever the query returns first. Admin accesses are granted only when a
    /// license was allocated.
    /// </summary>
    public async Task<bool> AllocateToNewUser(string userId)
    {
        var rules = await _db.LicenseRules.Where(x => x.Enable).ToListAsync();

        var result = await AddLicenseToUser(userId, rules);

        if (result)
            await _adminAccessService.ManageAccessesAsync(userId, ChangeType.Added);

        return result;
    }

    /// <summary>
    /// One static instance is returned by every GetLicensesTypes call. The labels are computed
    /// once, and TotalCount matches the two entries.
    /// </summary>
    private static PagedList<LicenseTypeViewRecord> LicensesTypesList = new PagedList<LicenseTypeViewRecord>
    {
        Data = new List<LicenseTypeViewRecord>
        {
            new LicenseTypeViewRecord
            {
                Label = BILicenseTypes.Base.GetEnumDescriptionOrName(),
                Value = (int)BILicenseTypes.Base
            },
            new LicenseTypeViewRecord
            {
                Label = BILicenseTypes.Pro.GetEnumDescriptionOrName(),
                Value = (int)BILicenseTypes.Pro
            }
        },
        TotalCount = 2
    };
}
