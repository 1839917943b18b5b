/*
 * Keeps the rows that link users to user groups (UserGroupRelationship, keyed by user id and group
 * id) in step with requested group lists. Single-user edits go through
 * AddOrUpdateGroupToUserAsync, which compares the requested ids with the stored rows, saves once,
 * and then tells the relationship mediator what was added and deleted. UpdateUserClaimsAsync first
 * updates identity fields, claims and the directory login through UserManager, then calls that
 * method. The bulk method rewrites memberships and the active flag for many users and notifies the
 * user mediator per user after saving. The OperationResult methods return errors instead of
 * throwing, and UpdateUserClaimsAsync turns them back into exceptions.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.Services
{
    /// <inheritdoc cref="IUserGroupRelationshipsService"/>
    public sealed class UserGroupRelationshipsService : IUserGroupRelationshipsService {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IUserGroupRelationshipMediator _userGroupRelationshipMediator;
        private readonly IUsersService _usersService;
        private readonly IAuditService _auditService;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IUserMediator _userMediator;
        private readonly ILogger<UserGroupRelationshipsService> _logger;
        private readonly UserManager<ZaldeTecUser> _userManager;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        /// <summary>
        /// Конструктор сервиса.
        /// </summary>
        public UserGroupRelationshipsService(ZaldeTecDatabaseContext dbContext, IUserGroupRelationshipMediator userGroupRelationshipMediator, IUsersService usersService, IAuditService auditService, IStringLocalizer<SharedResource> localizer, IUserMediator userMediator, ILogger<UserGroupRelationshipsService> logger, UserManager<ZaldeTecUser> userManager, ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _dbContext = dbContext;
            _userGroupRelationshipMediator = userGroupRelationshipMediator;
            _usersService = usersService;
            _auditService = auditService;
            _localizer = localizer;
            _userMediator = userMediator;
            _logger = logger;
            _userManager = userManager;
            _traceEventsLogger = traceEventsLogger;
        }

        /// <inheritdoc/>
        public async Task<List<int>> GetUserGroupsIdsAsync(string userId)
        {
            // Rows are read without tracking. The list may repeat a group id if the stored rows
            // hold duplicates, and it is empty when the user has no rows.
            return await _dbContext.UserGroupRelationships.AsNoTracking().Where(x => x.UserId == userId).Select(x =>
                x.GroupId).ToListAsync();
        }

        /// <inheritdoc/>
        public async Task<IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] newGroupIds, CancellationToken cToken = default)
        {
            try
            {
                // The request is checked before anything is read. For example, [3, 3, 5] has
                // length 3 but only 2 distinct ids, so an error result comes back and nothing is
                // written.
                if (newGroupIds.Length != newGroupIds.Distinct().Count()) return OperationResult.Error(new ArgumentException(_localizer["DuplicateUserGroups"]));
                var addedRelationships = new List<UserGroupRelationship>();
                // These rows are tracked so that RemoveRange below can delete them.
                var currentUserGroups = await _dbContext.UserGroupRelationships.Where(x => x.UserId == userId).ToListAsync(cToken);
                var oldQueryRelationshipIds = currentUserGroups.Select(x => x.GroupId).ToList();
                // Only ids without a stored row get a new one. With stored [1, 2] and requested
                // [2, 4], one row for group 4 is added.
                foreach (var newGroupId in newGroupIds.Except(oldQueryRelationshipIds))
                {
                    var ugr = new UserGroupRelationship()
                    {
                        UserId = userId,
                        GroupId = newGroupId
                    };
                    _dbContext.UserGroupRelationships.Add(ugr);
                    addedRelationships.Add(ugr);
                }
                // For each repeated (user, group) pair, every copy after the first is marked for
                // deletion. For example, rows 10 and 11 both for group 2 put 11 here. The query is
                // lazy and is re-run at each Contains call.
                var duplicateRelationshipIds = currentUserGroups.GroupBy(x => new { x.UserId, x.GroupId }).SelectMany(x => x.Skip(1)).Select(x => x.Id);
                // These are stored groups that were not requested; in the example above, group 1.
                // Together with the duplicates, the row for group 1 and row 11 are removed.
                var oldGroupIds = oldQueryRelationshipIds.Except(newGroupIds);
                var removedRelationships = currentUserGroups.Where(x => oldGroupIds.Contains(x.GroupId) || duplicateRelationshipIds.Contains(x.Id)).ToList();

                if (removedRelationships.Count > 0)
                    _dbContext.RemoveRange(removedRelationships);

                // One save covers both the added and the removed rows, so the mediator below sees
                // only committed changes.
                await _dbContext.SaveChangesAsync(cToken);

                // Deleted duplicate copies are left out, since the membership they repeat still
                // exists.
                await _userGroupRelationshipMediator.NotifyAsync(removedRelationships.Where(x => !duplicateRelationshipIds.Contains(x.Id)), ChangeType.Deleted, true, cToken);
                await _userGroupRelationshipMediator.NotifyAsync(addedRelationships, ChangeType.Added, true, cToken);

                return OperationResult.Success();
            }
            catch (OperationCanceledException)
            {
                // A cancellation comes back as an Abort result rather than an exception.
                // UpdateUserClaimsAsync checks for this status.
                return OperationResult.Abort();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        /// <inheritdoc/>
        public async Task<List<int>> UpdateUserClaimsAsync(ZaldeTecUser user, EditUserViewModel model, CancellationToken cToken = default)
        {
            // Read before anything is written, so the caller can compare them with the request.
            var currentGroups = await GetUserGroupsIdsAsync(user.Id);

            // DisplayName falls back to the login name when it is null or empty, as on creation.
            user.UserName = model.Name;
            user.DisplayName = string.IsNullOrEmpty(model.DisplayName) ? model.Name : model.DisplayName;
            user.Email = model.Email;
            user.IsActive = model.IsActive;
            // Identity errors are joined into one message and raised, so claims, logins and groups
            // are not touched after a failed update.
            var updateResult = await _userManager.UpdateAsync(user);
            if (!updateResult.Succeeded)
                throw new InvalidOperationException(string.Join(", ", updateResult.Errors.Select(s => s.Description)));

            // The helper runs only after the user record is saved.
            var claimsHelper = new UserClaimsHelper(_userManager, user);
            await claimsHelper.UpdatePassChangeRequiredClaim(model.ForceChangeOnLogin);
            await claimsHelper.UpdateActiveDirectoryAuthClaim(model.UseActiveDirectoryAuthentication);

            // The directory login is linked as on creation, unless the user already has it. Other
            // directory logins are kept, as the directory import keeps them.
            if (model.UseActiveDirectoryAuthentication && !string.IsNullOrEmpty(model.ActiveDirectoryUserSid))
            {
                var userLogins = await _userManager.GetLoginsAsync(user);
                // A login counts as present only when both the provider name and the SID match.
                if (!userLogins.Any(l => l.LoginProvider == "Active Directory" && l.ProviderKey == model.ActiveDirectoryUserSid))
                {
                    var addLoginResult = await _userManager.AddLoginAsync(user,
                        new UserLoginInfo("Active Directory", model.ActiveDirectoryUserSid, model.ActiveDirectoryUserName));
                    if (!addLoginResult.Succeeded)
                        throw new InvalidOperationException(string.Join(", ", addLoginResult.Errors.Select(s => s.Description)));
                }
            }

            // A null Groups leaves the memberships as they are; an empty array removes them all.
            if (model.Groups != null)
            {
                var groupsResult = await AddOrUpdateGroupToUserAsync(user.Id, model.Groups, cToken);
                // If the token is not actually cancelled, nothing is thrown here. The next check
                // then raises the stored exception, or an InvalidOperationException named after
                // the status.
                if (groupsResult.Status == StatusOperation.Aborted)
                    cToken.ThrowIfCancellationRequested();
                if (groupsResult.Status != StatusOperation.Success)
                    throw groupsResult.Exception ?? new InvalidOperationException(groupsResult.Status.ToString());
            }

            // These are the ids read at the start, from before the memberships changed.
            return currentGroups;
        }

        /// <summary>
        /// Exceptions are not caught here. The mediator is notified while the deletions are still
        /// pending, before SaveChangesAsync writes them.
        /// </summary>
        public async Task BulkDeleteGroupsForUsersAsync(string[] userIds, CancellationToken cancellationToken = default)
        {
            // Contains becomes an IN filter. An empty array matches no rows, so the remove and the
            // save have nothing to do.
            var userGroups = await _dbContext.UserGroupRelationships.Where(x => userIds.Contains(x.UserId)).ToListAsync(cancellationToken);
            _dbContext.RemoveRange(userGroups);
            await _userGroupRelationshipMediator.NotifyAsync(userGroups, ChangeType.Deleted, false, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<IList<string>> GetUserGroupNames(string userId) =>
            await _dbContext.UserGroupRelationships.AsNoTracking().Where(x => x.UserId == userId).Select(x => x.UserGroup.Name).ToListAsync();

        /// <inheritdoc/>
        public async Task<IOperationResult> BulkChangeUsersGroupsAndInactiveFieldAsync(string[] usersIds, int[] groupsIds, bool inactive, CancellationToken cancellationToken = default)
        {
            try
            {
                var users = new List<ZaldeTecUser>();
                
                // Only the Ids of these users are used below, to find requested ids that have no
                // user row.
                var usersForCheckUserGroups = await _dbContext.Users.Include(x => x.UserGroups)
                    .Where(x => usersIds.Contains(x.Id)).ToListAsync(cancellationToken);
                var addedIds = usersIds.Where(id => !usersForCheckUserGroups.Select(u => u.Id).Contains(id));
                
                foreach(var id in addedIds)
                    await _dbContext.UserGroupRelationships.AddAsync(new UserGroupRelationship() { GroupId = groupsIds[0], UserId = id }, cancellationToken);

                // Pending rows are saved before the direct update of the active flag.
                await _dbContext.SaveChangesAsync(cancellationToken);
                // ExecuteUpdateAsync runs at once as its own statement, outside the change
                // tracker. The active flag (the inverse of inactive) is therefore already written
                // whether or not the later save succeeds.
                await _dbContext.Users.Where(x => usersIds.Contains(x.Id)).AsTracking()
                    .ExecuteUpdateAsync(u => u.SetProperty(us => us.IsActive, !inactive), cancellationToken);
                
                // One entry per user that already has memberships, holding that user's group ids.
                // Users with no rows get no entry and take the else branch below.
                var currentUserGroups = _dbContext.UserGroupRelationships
                    .Include(x => x.UserGroup)
                    .Where(x => usersIds.Contains(x.UserId))
                    .GroupBy(x => x.UserId).
                    Select(x => new
                    {
                        UserId = x.Key,
                        CurrentGroupIds = x.Select(xGroup => xGroup.GroupId).ToList()
                    }).ToList();
                
                // Read into a list first: the loop queries the same connection, which cannot run a
                // command while a reader is open.
                foreach (var user in _dbContext.Users.AsTracking().Where(x => usersIds.Contains(x.Id)).ToList())
                {
                    if (user == null) continue;
                    users.Add(user);
                    // Null when the user had no memberships before this call.
                    var currentUserGroup = currentUserGroups.FirstOrDefault(x => x.UserId == user.Id)?.CurrentGroupIds;
                    if (currentUserGroup != null)
                    {
                        // With groupsIds [1, 3] and current [1, 2], a row for group 3 is added and
                        // the row for group 2 is removed below.
                        foreach (var groupId in groupsIds.Except(currentUserGroup))
                        {
                            var ugr = new UserGroupRelationship()
                            {
                                UserId = user.Id,
                                GroupId = groupId
                            };
                            _dbContext.UserGroupRelationships.Add(ugr);
                        }
                        // This query runs against the database, so rows added in this loop but not
                        // yet saved are not returned. An empty groupsIds removes every row of the
                        // user.
                        _dbContext.UserGroupRelationships.RemoveRange(
                            _dbContext.UserGroupRelationships.Where(x =>
                                !groupsIds.Contains(x.GroupId) && x.UserId == user.Id).ToList());
                    }
                    else
                    {
                        // A user with no stored memberships gets a row for every requested group.
                        foreach (var groupId in groupsIds)
                        {
                            var ugr = new UserGroupRelationship()
                            {
                                UserId = user.Id,
                                GroupId = groupId
                            };
                            _dbContext.UserGroupRelationships.Add(ugr);
                        }
                    }
                }

                // The message lists every requested user id and group id, joined with commas, into
                // the localized text.
                var qt = new TraceEventsLogScope<TraceEventsLog>(new TraceEventsLog(TraceLevel.Info,
                    string.Format(
                        _localizer["UserGroupsForUsersChanged"],
                        string.Join(", ", usersIds),
                        string.Join(", ", groupsIds))), _traceEventsLogger);
                qt.Dispose();
                // One save writes all additions and removals for every user.
                await _dbContext.SaveChangesAsync(cancellationToken);
                // Users are notified only after the group changes are saved, one by one, since only
                // the single-user notification can ask for all rules.
                foreach (var changedUser in users)
                    await _userMediator.Notify(changedUser, ChangeType.Modified, true, cancellationToken);
                return OperationResult.Success();
            }
            catch (OperationCanceledException)
            {
                // As in AddOrUpdateGroupToUserAsync, a cancellation becomes an Abort result.
                return OperationResult.Abort();
            }
            catch (Exception e)
            {
                // Any other failure is returned with its exception. Rows saved earlier and the
                // active flag written by ExecuteUpdateAsync stay as they are.
                return OperationResult.Error(e);
            }
        }
    }
}
