/*
 * Decides which directories a user may read, update, delete or publish, for one directory and as a
 * query filter. Rights depend on the directory type. A user's own personal directory is governed
 * by ownership, its lock and whether the user holds an active base license. Shared directories go
 * through admin status, then the operation license, then access relationships. Update and Delete
 * also accept the directory-management admin page permission. CheckAsync and AddAccessFilterAsync
 * encode these rules separately and case by case, so a rule change needs to be made in both
 * switches.
 */
#nullable enable

using ZaldeTec.Database.Models.Enums;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers;

/// <summary>
/// Six operations are declared, but neither switch has a case for Create or ChangeOwner, so those
/// yield false and an empty query.
/// </summary>
public sealed class DirectoryAccessChecker(ZaldeTecDatabaseContext dbContext, IUsersService usersService,
        IAdminAccessRelationshipsService adminAccessService)
        : AccessCheckerBase<Directory, int>(ResourceType.Directory,
        [
                AllowOperationType.Create,
                AllowOperationType.Read,
                AllowOperationType.Update,
                AllowOperationType.Delete,
                AllowOperationType.Publish,
                AllowOperationType.ChangeOwner
        ], dbContext, usersService)
{
        /// <summary>
        /// Asked whether the user may use the directory-management admin page for an operation; a
        /// yes lets a non-admin update or delete any non-personal directory without a license or
        /// relationship check.
        /// </summary>
        private readonly IAdminAccessRelationshipsService _adminAccessService = adminAccessService;

        /// <summary>
        /// Starts from false and sets the result only inside the matching case.
        /// </summary>
        public override async Task<bool> CheckAsync(Directory resource, AllowOperationType accessOperation,
                string? userId, CancellationToken cToken = default)
        {
                userId = await PrepareUserIdAsync(userId);

                var result = false;

                switch (accessOperation)
                {
                        case AllowOperationType.Read:

                                // An owned personal directory is readable only while unlocked; no
                                // license or relationship is consulted for it.
                                result = resource.IsPersonalToUser(userId) && !resource.Locked;
                                // Other users' personal directories, and locked owned ones, stay
                                // false unless the directory is Shared.
                                if (!result && resource.DirectoryType == DirectoryType.Shared)
                                {
                                        result = await IsAdminUserAsync(userId);
                                        if (!result)
                                        {
                                                result = await HasAccessByLicenseAsync(userId, accessOperation, cToken);
                                                if (result)
                                                {
                                                        result = await HasAccessByRelationshipAsync(userId,
                                                                ResourceType, accessOperation,
                                                                resource.Id.ToString(),
                                                                cToken);
                                                }
                                        }
                                }

                                break;

                        // Personal directories are never updated or deleted through this check,
                        // even by admins: result stays false.
                        case AllowOperationType.Update or AllowOperationType.Delete:

                                if (resource.DirectoryType != DirectoryType.Personal)
                                {
                                        result = await IsAdminUserAsync(userId);
                                        if (!result)
                                        {
                                                // Consulted only for non-admins, before falling back
                                                // to the license path.
                                                result = await _adminAccessService
                                                        .IsMethodAccessible(AdminPageType.DirectoryManagement,
                                                                accessOperation, userId);
                                        }

                                        if (!result)
                                        {
                                                // The license and relationship path is tried only
                                                // when neither admin status nor the page permission
                                                // granted access.
                                                result = await HasAccessByLicenseAsync(userId, accessOperation, cToken);
                                                if (result)
                                                {
                                                        result = await HasAccessByRelationshipAsync(userId,
                                                                ResourceType, accessOperation,
                                                                resource.Id.ToString(),
                                                                cToken);
                                                }
                                        }
                                }

                                break;
                        case AllowOperationType.Publish:
                                // Publishing an owned personal directory first requires that the
                                // user has no active base license; a user holding one gets false
                                // here before any admin test.
                                if (resource.IsPersonalToUser(userId))
                                {
                                        result = !await this.UsersService.UserHasActiveBaseLicense(userId);
                                        if (result)
                                        {
                                                result = await IsAdminUserAsync(userId);
                                                if (!result)
                                                {
                                                        result = await HasAccessByLicenseAsync(userId, accessOperation,
                                                                cToken);
                                                        if (result)
                                                        {
                                                                result = await HasAccessByRelationshipAsync(userId,
                                                                        ResourceType, accessOperation,
                                                                        resource.Id.ToString(),
                                                                        cToken);
                                                        }
                                                }
                                        }
                                }
                                else if (resource.DirectoryType == DirectoryType.Shared)
                                {
                                        // A shared directory follows the same admin, then license
                                        // and relationship, chain as Read.
                                        result = await IsAdminUserAsync(userId);
                                        if (!result)
                                        {
                                                result = await HasAccessByLicenseAsync(userId, accessOperation, cToken);
                                                if (result)
                                                {
                                                        result = await HasAccessByRelationshipAsync(userId,
                                                                ResourceType,
                                                                accessOperation, resource.Id.ToString(),
                                                                cToken);
                                                }
                                        }
                                }

                                break;
                }

                // Operations without a case leave result at false.
                return result;
        }

        /// <summary>
        /// Query form of the same rules; each case builds one Where over the caller's query, and
        /// lists of allowed ids are loaded before the query runs.
        /// </summary>
        public override async Task<IQueryable<Directory>> AddAccessFilterAsync(IQueryable<Directory> resourcesQuery,
                AllowOperationType accessOperation,
                string? userId = null, CancellationToken cToken = default)
        {
                userId = await PrepareUserIdAsync(userId);

                // Stays empty for operations without a case and for users who pass no branch.
                IQueryable<Directory> result = Enumerable.Empty<Directory>().AsQueryable();

                switch (accessOperation)
                {
                        case AllowOperationType.Read:

                                // Loaded before the admin test because both branches use it to
                                // decide whether owned personal directories are included.
                                var isActiveBaseLicense = await this.UsersService.UserHasActiveBaseLicense(userId);

                                if (await IsAdminUserAsync(userId))
                                {
                                        // Because && binds tighter than ||, admins see every
                                        // Shared directory, plus their own unlocked personal ones
                                        // only when they have no active base license.
                                        result = resourcesQuery
                                                .Where(x => x.DirectoryType == DirectoryType.Shared ||
                                                            !isActiveBaseLicense &&
                                                            x.DirectoryType == DirectoryType.Personal &&
                                                            x.OwnerId == userId && !x.Locked);
                                }
                                else
                                {
                                        // A null entry in this list grants every shared directory;
                                        // otherwise each Id is matched as a string.
                                        var allowedResourcesIds =
                                                await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation,
                                                        cToken);

                                        var hasAccessByLicense =
                                                await HasAccessByLicenseAsync(userId, accessOperation, cToken);

                                        // Shared directories need the license and an allowed id;
                                        // personal ones need ownership, no lock and no active base
                                        // license, as in the admin case.
                                        result = resourcesQuery
                                                .Where(x =>
                                                        (x.DirectoryType == DirectoryType.Shared &&
                                                         hasAccessByLicense &&
                                                         (allowedResourcesIds.Contains(null) ||
                                                          allowedResourcesIds.Contains(x.Id.ToString()))) ||
                                                        (x.DirectoryType == DirectoryType.Personal &&
                                                         x.OwnerId == userId && !x.Locked && !isActiveBaseLicense));
                                }

                                break;

                        case AllowOperationType.Update or AllowOperationType.Delete:

                                // Either admin status or the directory-management page permission
                                // opens all non-personal directories; the page check runs only for
                                // non-admins because of the short-circuit.
                                if (await IsAdminUserAsync(userId) || await _adminAccessService
                                        .IsMethodAccessible(
                                                AdminPageType.DirectoryManagement, accessOperation, userId))
                                {
                                        result = resourcesQuery.Where(x => x.DirectoryType != DirectoryType.Personal);
                                }
                                else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
                                {
                                        // Licensed users without those rights get non-personal
                                        // directories whose id is allowed for this operation, or
                                        // all of them when the list holds null.
                                        var allowedResourcesIds =
                                                await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation,
                                                        cToken);

                                        result = resourcesQuery
                                                .Where(x => x.DirectoryType != DirectoryType.Personal &&
                                                            (allowedResourcesIds.Contains(null) ||
                                                             allowedResourcesIds.Contains(x.Id.ToString())));
                                }

                                break;

                        case AllowOperationType.Publish:
                                // Both values are loaded before the admin test because both
                                // branches use them.
                                var hasActiveBaseLicense = await this.UsersService.UserHasActiveBaseLicense(userId);
                                var allowedResourcesIds0 = await GetAllowedResourceIdsAsync(userId, ResourceType,
                                        accessOperation, cToken);

                                if (await IsAdminUserAsync(userId))
                                {
                                        // Admins get all Shared directories, and their own
                                        // personal ones only without an active base license and
                                        // when the Publish id list allows them; unlike Read,
                                        // Locked is not tested.
                                        result = resourcesQuery
                                                .Where(x => x.DirectoryType == DirectoryType.Shared ||
                                                            !hasActiveBaseLicense &&
                                                            x.DirectoryType == DirectoryType.Personal &&
                                                            x.OwnerId == userId &&
                                                            (allowedResourcesIds0.Contains(null) ||
                                                             allowedResourcesIds0.Contains(x.Id.ToString())));
                                }
                                else
                                {
                                        var hasAccessByLicense =
                                                await HasAccessByLicenseAsync(userId, accessOperation, cToken);

                                        // A shared directory must also be readable: an id must be
                                        // allowed for Read and for Publish, each satisfied by a
                                        // null entry or the matching id.
                                        var allowedReadDirectoriesIds =
                                                await GetAllowedResourceIdsAsync(userId, ResourceType,
                                                        AllowOperationType.Read, cToken);

                                        // The personal half needs ownership, no active base
                                        // license and a Publish-allowed id, but no license for the
                                        // operation.
                                        result = resourcesQuery
                                                .Where(x =>
                                                        (x.DirectoryType == DirectoryType.Shared &&
                                                         hasAccessByLicense &&
                                                         (allowedReadDirectoriesIds.Contains(null) ||
                                                          allowedReadDirectoriesIds.Contains(x.Id.ToString())) &&
                                                         (allowedResourcesIds0.Contains(null) ||
                                                          allowedResourcesIds0.Contains(x.Id.ToString()))) ||
                                                        (!hasActiveBaseLicense &&
                                                         x.DirectoryType == DirectoryType.Personal &&
                                                         x.OwnerId == userId &&
                                                         (allowedResourcesIds0.Contains(null) ||
                                                          allowedResourcesIds0.Contains(x.Id.ToString()))));
                                }

                                break;
                }

                return result;
        }
}
