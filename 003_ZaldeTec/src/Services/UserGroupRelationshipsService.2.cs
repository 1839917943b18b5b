/*
 * Keeps the rows that link users to groups in the database context. It reads a user's group ids or
 * names, makes a user's groups match a given set, removes all links for a list of users, and
 * bulk-adds groups while setting each user's inactive flag. The write paths stage changes on the
 * shared context, save them, and report deleted or inserted links to the relationship mediator.
 * AddOrUpdate notifies after saving, while BulkDelete notifies before saving. The two methods that
 * return an operation result catch exceptions and return them as errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.NetHandling;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.AuthenticationProvider.Services.Interfaces;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Models.IdentityModel;

namespace ZaldeTec.Services
{
    public sealed class UserGroupRelationshipsService : IUserGroupRelationshipsService
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IUserGroupRelationshipMediator _userGroupRelationshipMediator;
        private readonly IUsersService _usersService;
        private readonly IAuditService _auditService;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IUserMediator _userMediator;
        private readonly ILogger<UserGroupRelationshipsService> _logger;
        private readonly UserManager<ZaldeTecUser> _userManager;

        public UserGroupRelationshipsService(
            ZaldeTecDatabaseContext dbContext,
            IUserGroupRelationshipMediator userGroupRelationshipMediator,
            IUsersService usersService,
            IAuditService auditService,
            IStringLocalizer<SharedResource> localizer,
            IUserMediator userMediator,
            ILogger<UserGroupRelationshipsService> logger,
            UserManager<ZaldeTecUser> userManager
        )
        {
            _dbContext = dbContext;
            _userGroupRelationshipMediator = userGroupRelationshipMediator;
            _usersService = usersService;
            _auditService = auditService;
            _localizer = localizer;
            _userMediator = userMediator;
            _logger = logger;
            _userManager = userManager;
        }

        /// <summary>
        /// Yields one id per relationship row, so duplicate rows give repeated ids; a user with no
        /// rows gives an empty list.
        /// </summary>
        public async Task<List<int>> GetUserGroupsIdsAsync(string userId)
        {
            return await _dbContext.UserGroupRelationships
                .Where(x => x.UserId == userId)
                .Select(x => x.GroupId)
                .ToListAsync();
        }

        /// <summary>
        /// Makes the user's links match newGroupIds exactly. Example: rows A(group 1), B(group 2),
        /// C(group 2) with new ids {2,3} add a link to 3 and delete A, as an old group, and C, as a
        /// duplicate, leaving B.
        /// </summary>
        public async Task<IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] newGroupIds)
        {

            try
            {
                // Duplicate input ids are rejected before anything is read or written; an empty
                // array passes and ends up deleting every link the user has.
                if (newGroupIds.Length != newGroupIds.Distinct().Count())
                    return OperationResult.Error(new ArgumentException(_localizer["DuplicateUserGroups"]));


                List<UserGroupRelationship> changedRelationship = new List<UserGroupRelationship>();


                var currentRelationships = await _dbContext.UserGroupRelationships
                    .Where(x => x.UserId == userId)
                    .ToListAsync();

                var currentUserGroups = currentRelationships
                    .Select(x => x.GroupId)
                    .ToList();

                // Only ids the user has no row for are inserted; those already linked are left
                // untouched.
                foreach (var newGroupId in newGroupIds.Except(currentUserGroups))
                {
                    var newRelationship = new UserGroupRelationship()
                    {
                        UserId = userId,
                        GroupId = newGroupId
                    };
                    _dbContext.UserGroupRelationships.Add(newRelationship);
                    changedRelationship.Add(newRelationship);
                }
                
                // Every row after the first for the same user and group pair is marked for
                // removal, so exactly one link per group survives.
                var duplicateRelationshipIds = currentRelationships
                    .GroupBy(x => new {x.UserId, x.GroupId})
                    .SelectMany(x => x.Skip(1))
                    .Select(x => x.Id);

                
                // Groups the user currently has but which are absent from the new ids; their rows
                // are deleted.
                var oldGroupIds = currentUserGroups.Except(newGroupIds);
                var deleteRelationship = currentRelationships
                    .Where(x => oldGroupIds.Contains(x.GroupId) ||  duplicateRelationshipIds.Contains(x.Id))
                    .ToList();

                if (deleteRelationship.Count > 0)
                {
                    _dbContext.RemoveRange(deleteRelationship);
                }


                // One save commits the inserts and deletes together; if it throws, the catch
                // returns an error and no notification is sent.
                await _dbContext.SaveChangesAsync();

                // Duplicate rows are left out of the delete notification because the user stays
                // linked to that group through the surviving row.
                await _userGroupRelationshipMediator.NotifyAsync(
                    deleteRelationship.Where(x=>!duplicateRelationshipIds.Contains(x.Id)),
                    ChangeType.Delete,
                    suppressNotificationForSelf: true);

                await _userGroupRelationshipMediator.NotifyAsync(
                    changedRelationship,
                    ChangeType.Inserted,
                    suppressNotificationForSelf: true
                );

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                // Any failure, including a failed save, comes back as an error result rather than
                // an exception.
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// Deletes every link for the listed users. Nothing is caught here, so failures reach the
        /// caller, and the delete notification goes out before the save commits it.
        /// </summary>
        public async Task BulkDeleteGroupsForUsersAsync(string[] userIds, CancellationToken cancellationToken = default)
        {
            var relationshipsToRemove = await _dbContext.UserGroupRelationships.Where(x => userIds.Contains(x.UserId))
                .ToListAsync(cancellationToken);

            _dbContext.RemoveRange(relationshipsToRemove);

            await _userGroupRelationshipMediator.NotifyAsync(
                relationshipsToRemove,
                ChangeType.Delete,
                false, cancellationToken);

            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Reads the name through the UserGroup navigation, giving one name per relationship row.
        /// </summary>
        public async Task<IList<string>> GetUserGroupNames(string userId)
        {
            return await _dbContext.UserGroupRelationships
                .Where(x => x.UserId == userId)
                .Select(x => x.UserGroup.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Adds the given groups to each found user without removing existing links, then sets the
        /// user's inactive flag. Each user is saved separately, so a failure part way leaves
        /// earlier users committed. No mediator notification is sent for the added links.
        /// </summary>
        public async Task<IOperationResult> BulkChangeUsersGroupsAndInactiveFieldAsync(string[] usersIds,
            int[] groupsIds, bool inactive,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var users = await _dbContext.Users.Where(x => usersIds.Contains(x.Id)).ToListAsync(cancellationToken);

                // Ids that have no user row get their dependencies deleted instead of group
                // changes.
                foreach (var userRemang in usersIds.Where(id => !users.Select(u => u.Id).Contains(id)))
                {
                    await _userMediator.DeleteUserDependenciesAsync(userRemang);
                }

                foreach (var user in users)
                {
                    var groups = await _dbContext.UserGroupRelationships.Where(x => x.UserId == user.Id)
                        .ToListAsync(cancellationToken);

                    foreach (var newGroupId in groupsIds)
                    {
                        // A group is added only if none of the user's current rows already points
                        // to it.
                        if (groups.All(x => x.GroupId != newGroupId))
                        {
                            _dbContext.UserGroupRelationships.Add(new UserGroupRelationship
                            {
                                UserId = user.Id, GroupId = newGroupId
                            });
                        }
                    }

                    if (user.Inactive != inactive)
                    {
                        // Deactivation goes through the users service; reactivation clears the
                        // flag and persists it through UserManager.
                        if (inactive)
                        {
                            await _usersService.DeactivateAsync(user);
                        }
                        else
                        {
                            user.Inactive = false;
                            await _userManager.UpdateAsync(user);
                        }
                    }

                    // Commits this user's added links together with any pending context changes.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                // Logs every requested user id with the exception before returning the error
                // result.
                _logger.LogError($"BulkAssignGroupsToUsersAsync error, users {string.Join(", ", usersIds)}, \n{ex}");
                return OperationResult.Error(ex);
            }
        }
    }
}
