/*
 * Keeps per-user admin page permission rows (AdminAccessRelationship) in line with the admin
 * security rules, and answers permission checks from those rows. To sync a rule, it resolves the
 * rule's UserFilter to user ids through the users service and compares that rule's existing rows
 * with the rule's Matrix of pages and modifiers. Removals and additions are only staged on the
 * shared DbContext, and each public entry point calls SaveChangesAsync once at the end. Every
 * permission check runs in the same order: the admin user passes, a user without a Pro licence
 * fails, and otherwise a row from an enabled rule must match. GetAccessibleAdminPages trims the
 * persisted page list using the same rows, and WithTrace returns a copy whose checks open a
 * trace-events scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Admin;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Implementation of admin accesses relationship service
    /// </summary>
    public sealed class AdminAccessRelationshipsService : IAdminAccessRelationshipsService
    {
        /// <summary>
        /// Shared unit of work: the private sync helpers only call RemoveRange or AddRange on it,
        /// so nothing is written until a public method calls SaveChangesAsync.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUsersService _usersService;
        private readonly IPersistentDataService _persistentDataService;
        private readonly ILogger<AdminAccessRelationshipsService> _logger;
        /// <summary>
        /// Resolved on the first await and then reused for the life of this instance, so the admin
        /// user is looked up at most once per instance.
        /// </summary>
        private readonly AsyncLazy<string> _adminId;
        private readonly IStringLocalizer<UserLicensesApiController> _localizer;
        /// <summary>
        /// When null, the IsMethodAccessible overloads open no trace scope; WithTrace builds an
        /// instance with this set.
        /// </summary>
        private readonly string _traceReason;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        /// <summary>
        /// The trace logger and reason are optional, so a normally constructed instance runs its
        /// checks without tracing.
        /// </summary>
        public AdminAccessRelationshipsService
        (
            ZaldeTecDatabaseContext db,
            IUsersService usersService,
            IPersistentDataService persistentDataService,
            ILogger<AdminAccessRelationshipsService> logger,
            IStringLocalizer<UserLicensesApiController> localizer,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger = null,
            string traceReason = null
        )
        {
            _db = db;
            _usersService = usersService;
            _persistentDataService = persistentDataService;
            _logger = logger;
            _adminId = new AsyncLazy<string>(async () => (await _usersService.GetAdminUser()).Id);
            _localizer = localizer;
            _traceEventsLogger = traceEventsLogger;
            _traceReason = traceReason;
        }

        /// <see cref="IAdminAccessRelationshipsService.AddOrRemoveAsync(AdminSecurityRule, CancellationToken)"/>
        public async Task<IOperationResult<AdminSecurityRule>> AddOrRemoveAsync(
			AdminSecurityRule rule,
            CancellationToken cancellationToken = default)
        {
            // Passing string.Empty skips the single-user narrowing, so the rule is synced for
            // every user its filter currently matches; the returned result carries the licence
            // warning text.
            var operation = await AddOrRemoveAsync(rule, string.Empty, cancellationToken);

            // The private overload only stages changes, so this save is what persists them.
            await _db.SaveChangesAsync(cancellationToken);

            return operation;
        }

        /// <see cref="IAdminAccessRelationshipsService.AddOrRemoveAsync(string, CancellationToken)"/>
        public async Task AddOrRemoveAsync(string userId, CancellationToken cancellationToken = default)
        {
            // Loads every rule, disabled ones included, so rows are kept for disabled rules too;
            // the access checks ignore them by filtering on AdminSecurityRule.Enable.
            var rules = await _db.AdminSecurityRules.ToListAsync(cancellationToken);

            foreach (var rule in rules)
            {
                // A non-empty userId limits each rule's sync to that one user; an empty one
                // resyncs all users the rule matches.
                await AddOrRemoveAsync(rule, userId, cancellationToken);
            }
            // One save covers the staged changes of all rules.
            await _db.SaveChangesAsync(cancellationToken);
        }

        /// <see cref="IAdminAccessRelationshipsService.AddOrRemoveAsync(IEnumerable{string}, CancellationToken)"/>
        public async Task AddOrRemoveAsync(
            IEnumerable<string> userIds,
            CancellationToken cancellationToken = default)
        {
            // Each rule is synced only for the given users, through BulkAddOrRemoveAsync, with a
            // single save afterwards.
            var rules = await _db.AdminSecurityRules.ToListAsync(cancellationToken);

            foreach (var rule in rules)
            {
                await BulkAddOrRemoveAsync(rule, userIds, cancellationToken);
            }
            await _db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Builds a localized warning about filtered users who hold neither a Professional nor an
        /// NFR licence; it returns an empty string when all of them hold one. For example, with 3
        /// ids of which 1 is licensed, the count is 2 and the plural message is used.
        /// </summary>
        private async Task<string> AddOrRemoveValidateAsync(
            HashSet<string> userIds,
            CancellationToken cancellationToken)
        {
            // Professional and NFR (the complimentary Pro) both count as a Pro licence here, as in UsersService.UsersWithProLicense.
            var usersWithLicense = 
                await _db.UserLicenseReferences
                    .Where(
                        x =>
                            userIds.Contains(x.UserId)
                            && (x.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Professional || x.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.NFR) )
                    .Select(x => x.UserId)
                    .ToListAsync(cancellationToken);

            // Except yields a distinct difference, so a user with several licence references still
            // counts once; it is lazy and is re-evaluated by both Count and First.
            var usersWithoutLicense = userIds.Except(usersWithLicense);
            var usersWithoutLicenseCount = usersWithoutLicense.Count();
            var message = string.Empty;

            if (usersWithoutLicenseCount > 1)
            {
                message = $"{_localizer["UsersInQuantities"]} {usersWithoutLicenseCount} {_localizer["DoNotHavePROLicense"]}.";
            } else if (usersWithoutLicenseCount == 1)
            {
                var userId = usersWithoutLicense.First();
                // Only in the single-user case is the user's name fetched, so it can be shown in
                // the message.
                var user = await _usersService.GetUserName(userId);

                message = $"{_localizer["User"]} {user} {_localizer["DoesNotHavePROLicense"]}.";
            }

            return message;
        }

        /// <summary>
        /// Core sync for one rule: it loads the rule's rows, resolves the filter and stages three
        /// kinds of removal and the missing additions; it does not save.
        /// </summary>
        private async Task<IOperationResult<AdminSecurityRule>> AddOrRemoveAsync(
            AdminSecurityRule rule,
            string userId,
            CancellationToken cancellationToken = default)
        {
            var accessesToAdd = new List<AdminAccessRelationship>();
            var accessesToRemove = new List<AdminAccessRelationship>();
            var accessesQuery = _db.AdminAccessRelationships
                .Where(x => x.AdminSecurityRuleId == rule.Id);

            var userIds = await _usersService.GetUserIds(rule.UserFilter, cancellationToken);

            // Validation covers all users the filter matches, even when one userId is given; an
            // unlicensed user only adds to the message, and their rows are still created.
            var operationValidate = await AddOrRemoveValidateAsync(userIds, cancellationToken);

            // The result is always a success, whatever the validation found; the warning travels
            // only as its message.
            var success = OperationResult.Success<AdminSecurityRule>(rule, operationValidate);

            if (!string.IsNullOrEmpty(userId))
            {
                // Narrows the existing rows to the one user, so the removals below cannot touch
                // other users.
                accessesQuery = accessesQuery.Where(x => x.UserId == userId);

                if (userIds.Contains(userId))
                {
                    // The user still matches the filter, so the loop below works on just this id.
                    userIds = new HashSet<string> { userId };
                }
                else
                {
                    // The user has left the filter, so all their rows for this rule are deleted
                    // and nothing is added.
                    accessesToRemove = await accessesQuery.ToListAsync(cancellationToken);

                    _db.RemoveRange(accessesToRemove);

                    return success;
                }
            }

            // In the single-user case these are only that user's rows for this rule; otherwise
            // they are all of the rule's rows.
            var existingAccesses = await accessesQuery.ToListAsync(cancellationToken);

            // Drops rows of users who no longer match the filter.
            accessesToRemove.AddRange(existingAccesses.Where(x => !userIds.Contains(x.UserId)));

            foreach(var uId in userIds)
            {
                // Drops the user's rows for pages that are no longer in the rule's Matrix.
                accessesToRemove.AddRange(existingAccesses.Where(x => x.UserId == uId && !rule.Matrix.Select(y => y.Key).Contains(x.AdminPageKey)));

                foreach(var page in rule.Matrix)
                {
                    // Drops the user's rows for a page whose modifier is no longer listed for that
                    // page.
                    accessesToRemove.AddRange(existingAccesses.Where(x => x.UserId == uId && x.AdminPageKey == page.Key && !page.Modifiers.Select(y => y.Modifier).Contains(x.AllowOperation)));

                    foreach(var modifier in page.Modifiers)
                    {
                        // Adds each missing user, page and modifier combination. For example, if
                        // page P lists Read and Edit and only (u, P, Read) exists, one row (u, P,
                        // Edit) is added.
                        if (!existingAccesses.Any(x => 
                            x.UserId == uId
                            && x.AdminPageKey == page.Key
                            && x.AllowOperation == modifier.Modifier
                            && x.AdminSecurityRuleId == rule.Id) )
                        {
                            accessesToAdd.Add(
                                new AdminAccessRelationship
                                {
                                    UserId = uId,
                                    AdminPageKey = page.Key,
                                    AllowOperation = modifier.Modifier,
                                    AdminSecurityRuleId = rule.Id,
                                });
                        }
                    }
                }
            }
            // Both sets are only staged here; the calling public method saves them.
            _db.RemoveRange(accessesToRemove);
            _db.AddRange(accessesToAdd);

            return success;
        }

        /// <summary>
        /// Same comparison as the single-rule sync, but limited to the given users and with no
        /// licence validation or result.
        /// </summary>
        private async Task BulkAddOrRemoveAsync(
            AdminSecurityRule rule,
            IEnumerable<string> usersIds,
            CancellationToken cancellationToken = default)
        {
            var accessesToAdd = new List<AdminAccessRelationship>();
            var accessesToRemove = new List<AdminAccessRelationship>();
            // Only rows of this rule belonging to the given users are loaded, so other users' rows
            // are never removed here.
            var existingAccesses =
                await _db.AdminAccessRelationships
                    .Where(x => x.AdminSecurityRuleId == rule.Id && usersIds.Contains(x.UserId))
                    .ToListAsync(cancellationToken);

            var filterUsersIds = await _usersService.GetUserIds(rule.UserFilter, cancellationToken);

            // Given users that the filter still matches; given users outside the filter only lose
            // rows and never gain any. The intersection is lazy and is re-evaluated on each use.
            var changedUsersIds = filterUsersIds.Intersect(usersIds);

            // Removes rows of given users who no longer match the filter.
            accessesToRemove.AddRange(existingAccesses.Where(x => !filterUsersIds.Contains(x.UserId)));
            // Removes rows for pages dropped from the Matrix, but only for users still in the
            // filter.
            accessesToRemove.AddRange(existingAccesses.Where(x => changedUsersIds.Contains(x.UserId) && !rule.Matrix.Select(y => y.Key).Contains(x.AdminPageKey)));

            foreach (var page in rule.Matrix)
            {
                // Removes rows whose modifier is no longer listed for that page.
                accessesToRemove.AddRange(existingAccesses.Where(x => changedUsersIds.Contains(x.UserId) && x.AdminPageKey == page.Key && !page.Modifiers.Select(y => y.Modifier).Contains(x.AllowOperation)));

                foreach (var userId in changedUsersIds)
                {
                    foreach (var modifier in page.Modifiers)
                    {
                        if (!existingAccesses.Any(x =>
                            x.UserId == userId
                            && x.AdminPageKey == page.Key
                            && x.AllowOperation == modifier.Modifier
                            && x.AdminSecurityRuleId == rule.Id))
                        {
                            accessesToAdd.Add(
                                new AdminAccessRelationship
                                {
                                    UserId = userId,
                                    AdminPageKey = page.Key,
                                    AllowOperation = modifier.Modifier,
                                    AdminSecurityRuleId = rule.Id,
                                });
                        }
                    }
                }
            }
            // Staged only; AddOrRemoveAsync(IEnumerable<string>) saves after all rules.
            _db.RemoveRange(accessesToRemove);
            _db.AddRange(accessesToAdd);
        }

        /// <see cref="IAdminAccessRelationshipsService.RemoveAsync(string, CancellationToken)"/>
        public async Task RemoveAsync(string userId, CancellationToken cancellationToken = default)
        {
            // Deletes the user's rows across every rule, not just one rule.
            var accesses = await _db.AdminAccessRelationships.Where(x => x.UserId == userId).ToListAsync(cancellationToken);

            // Saves only when there is something to delete, which avoids a needless save.
            if (accesses.Any())
            { 
                _db.RemoveRange(accesses);

                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Multi-user delete used by ManageAccessesAsync for change types other than Added or
        /// Modified; it saves only when rows were found.
        /// </summary>
        private async Task RemoveAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default)
        {
            var accesses = await _db.AdminAccessRelationships.Where(x => userIds.Contains(x.UserId)).ToListAsync(cancellationToken);

            if (accesses.Any())
            {
                _db.RemoveRange(accesses);

                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        /// <see cref="IAdminAccessRelationshipsService.IsMethodAccessible(AdminPageType, AllowOperationType, string, CancellationToken)"/>
        public async Task<bool> IsMethodAccessible(
            AdminPageType adminPageType,
            AllowOperationType operationType,
            string userId = default,
            CancellationToken cToken = default)
        {
            // A using block on a null scope is allowed and disposes nothing, so untraced instances
            // take the same path.
            var traceEventsScope = _traceReason is not null
                ? _traceEventsLogger?.DeriveTraceEventsLogScope(_traceReason)
                : null;
            using (traceEventsScope)
            {
                // A null userId falls back to the current user.
                var currentUserId = userId ?? await _usersService.GetCurrentUserIdAsync(cToken);

                // The admin check runs first, so the admin needs neither a licence nor any rows.
                if (currentUserId == await _adminId)
                {
                    return true;
                }
                else if (!await UserWithProLicenseAsync(currentUserId))
                {
                    return false;
                }

                // Only rows of enabled rules grant access; one matching row for this page and
                // operation is enough.
                return await _db.AdminAccessRelationships.Where(x => x.AdminSecurityRule.Enable)
                    .AnyAsync(x => x.UserId == currentUserId && x.AdminPageKey == adminPageType && x.AllowOperation == operationType, cToken);
            }
        }

        /// <see cref="IAdminAccessRelationshipsService.IsMethodAccessible(List{AdminPageType}, AllowOperationType, string)"/>
        public async Task<bool> IsMethodAccessible(
            List<AdminPageType> adminPageTypes,
            AllowOperationType operationType,
            string userId = default)
        {
            var traceEventsScope = _traceReason is not null
                ? _traceEventsLogger?.DeriveTraceEventsLogScope(_traceReason)
                : null;
            using (traceEventsScope)
            {
                // Unlike the single-page overload, this one passes no cancellation token to the
                // users service or to the query.
                var currentUserId = userId ?? await _usersService.GetCurrentUserIdAsync();

                if (currentUserId == await _adminId)
                {
                    return true;
                }
                else if (!await UserWithProLicenseAsync(currentUserId))
                {
                    return false;
                }

                // True if any of the listed pages grants the operation; an empty list gives false
                // for non-admin licensed users.
                return await _db.AdminAccessRelationships.Where(x => x.AdminSecurityRule.Enable)
                    .AnyAsync(x => x.UserId == currentUserId && adminPageTypes.Contains(x.AdminPageKey) && x.AllowOperation == operationType);
            }
        }

        /// <see cref="IAdminAccessRelationshipsService.IsMethodAccessible(AdminPageType, IEnumerable{AllowOperationType})"/>
        public async Task<bool> IsMethodAccessible(
            AdminPageType adminPageType,
            IEnumerable<AllowOperationType> operationTypes)
        {
            var traceEventsScope = _traceReason is not null
                ? _traceEventsLogger?.DeriveTraceEventsLogScope(_traceReason)
                : null;
            using (traceEventsScope)
            {
                // No userId parameter: this always checks the current user.
                var currentUserId = await _usersService.GetCurrentUserIdAsync();

                if (currentUserId == await _adminId)
                {
                    return true;
                }
                else if (!await UserWithProLicenseAsync(currentUserId))
                {
                    return false;
                }

                // True if the page grants any of the given operations.
                return await _db.AdminAccessRelationships.Where(x => x.AdminSecurityRule.Enable)
                    .AnyAsync(x => x.UserId == currentUserId && x.AdminPageKey == adminPageType && operationTypes.Contains(x.AllowOperation));
            }
        }

        /// <see cref="IAdminAccessRelationshipsService.IsMethodAccessible(AllowOperationType)"/>
        public async Task<bool> IsMethodAccessible(AllowOperationType operationType)
        {
            var traceEventsScope = _traceReason is not null
                ? _traceEventsLogger?.DeriveTraceEventsLogScope(_traceReason)
                : null;

            using (traceEventsScope)
            {
                var currentUserId = await _usersService.GetCurrentUserIdAsync();                

                if (currentUserId == await _adminId)
                {
                    return true;
                }
                else if (!await UserWithProLicenseAsync(currentUserId))
                {
                    return false;
                }

                // True if any page at all grants the operation to the current user.
                return await _db.AdminAccessRelationships.Where(x => x.AdminSecurityRule.Enable).AnyAsync(x => x.UserId == currentUserId && x.AllowOperation == operationType);
            }
        }

        /// <see cref="IAdminAccessRelationshipsService.IsUserMethodAccessible(AdminPageType, AllowOperationType, string)"/>
        public async Task<bool> IsUserMethodAccessible(AdminPageType adminPageType, AllowOperationType operationType, string userId)
        {
            // Same checks as the single-page IsMethodAccessible, but for an explicit user and
            // without a trace scope.
            if (userId == await _adminId)
            {
                return true;
            }
            else if (!await UserWithProLicenseAsync(userId))
            {
                return false;
            }

            return await _db.AdminAccessRelationships.Where(x => x.AdminSecurityRule.Enable).AnyAsync(x => x.UserId == userId && x.AdminPageKey == adminPageType && x.AllowOperation == operationType);
        }

        /// <see cref="IAdminAccessRelationshipsService.UserWithProLicenseAsync(string)"/>
        public async ValueTask<bool> UserWithProLicenseAsync(string userId)
        {
            // Fetches the licensed-user list on each call and then tests membership.
            var usersWithLicense = await _usersService.UsersWithProLicense();

            return usersWithLicense.Contains(userId);
        }

        /// <see cref="IAdminAccessRelationshipsService.GetAccessibleAdminPages(string)"/>
        public async Task<AdminPages> GetAccessibleAdminPages(string userId = default)
        {
            // The admin gets this page set unchanged.
            var json = _persistentDataService.AdminPages;
            var currentUserId = userId ?? await _usersService.GetCurrentUserIdAsync();

            if (currentUserId == await _adminId)
            {
                return json;
            }
            else if (!await UserWithProLicenseAsync(currentUserId))
            {
                // An unlicensed user gets an empty page set rather than null.
                return new AdminPages();
            }

            // Maps each page key to the distinct operations that the user's enabled rules grant,
            // merged across rules; this query runs synchronously.
            var allowedModifiers =
                _db.AdminAccessRelationships
                    .Where(x => x.AdminSecurityRule.Enable && x.UserId == currentUserId)
                    .GroupBy(x => x.AdminPageKey)
                    .ToDictionary(k => k.Key, v => v.Select(y => y.AllowOperation).Distinct());

            // Keeps only pages with at least one granted operation, in their persisted order.
            var pages = json.Pages.Where(x => allowedModifiers.ContainsKey(x.Key)).ToList();

            for (var i = 0; i < pages.Count; i++)
            {
                // Keeps only the modifiers granted for that page key.
                pages[i].Modifiers = pages[i].Modifiers.Where(x => allowedModifiers[pages[i].Key].Contains(x.Modifier)).ToList();
                // Dividers are recomputed: a page gets one only when the next kept page is in a
                // different group. For groups A, A, B, only the second page has RequireDivider
                // set, and the last page never does.
                pages[i].RequireDivider = false;

                if (i > 0 && pages[i].Group != pages[i - 1].Group)
                {
                    pages[i - 1].RequireDivider = true;
                }
            }
            // The filtered pages are assigned on the object read from
            // _persistentDataService.AdminPages, and that same object is returned.
            json.Pages = pages;

            return json;
        }

        /// <summary>
        /// Manage accesses for single user.
        /// If userId is empty i'll take care of all users in database.
        /// </summary>
        /// <param name="userId">Users id or empty string</param>
        /// <param name="changeType">Change type</param>
        public async Task ManageAccessesAsync(string userId, ChangeType changeType, CancellationToken cancellationToken = default)
        {
            // Added and Modified resync the user against all rules; any other change type deletes
            // all of the user's rows.
            switch (changeType)
            {
                case ChangeType.Added:
                case ChangeType.Modified:
                    await AddOrRemoveAsync(userId, cancellationToken);
                    break;
                default:
                    await RemoveAsync(userId, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Multi-user version: Added and Modified run the bulk sync, and any other change type
        /// deletes the rows of all the given users.
        /// </summary>
        public async Task ManageAccessesAsync(IEnumerable<string> userIds, ChangeType changeType, CancellationToken cancellationToken = default)
        {
            switch (changeType)
            {
                case ChangeType.Added:
                case ChangeType.Modified:
                    await AddOrRemoveAsync(userIds, cancellationToken);
                    break;
                default:
                    await RemoveAsync(userIds, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Returns a new instance with the same dependencies and the given trace reason, so its
        /// access checks run inside a trace scope; its admin id is resolved again on first use.
        /// </summary>
        public IAdminAccessRelationshipsService WithTrace(string reason = "Check admin permissions")
        {
            return new AdminAccessRelationshipsService(
                _db,
                _usersService,
                _persistentDataService,
                _logger,
                _localizer,
                _traceEventsLogger,
                reason);
        }
    }
}
