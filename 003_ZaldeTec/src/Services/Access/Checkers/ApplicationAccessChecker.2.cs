/*
 * Decides whether a user may perform an operation on an application. It can check one loaded
 * entity with CheckAsync or narrow a query of applications with AddAccessFilterAsync. Both methods
 * first normalise the user id through the base class. They then combine admin status, a licence
 * check for the operation and relationship grants from the base class. For some operations they
 * also apply a directory rule: shared directories are open, and personal ones only to their owner
 * while unlocked. Operations without a case are denied in CheckAsync or yield an empty query in
 * AddAccessFilterAsync.
 */
using Microsoft.EntityFrameworkCore;

using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers;

/// <summary>
/// Passes the Application resource type and the operations this checker answers for to the base
/// class, with the context and users service that the base exposes as DbContext and helper methods.
/// </summary>
public sealed class ApplicationAccessChecker: AccessCheckerBase<Application, int>
{
    public ApplicationAccessChecker(
        ZaldeTecDatabaseContext dbContext,
        IUsersService usersService)
        : base(
            ResourceType.Application,
            new[]
            {
                AllowOperationType.Create,
                AllowOperationType.Read,
                AllowOperationType.Update,
                AllowOperationType.Delete,
                AllowOperationType.Publish,
                AllowOperationType.ChangeOwner,
                AllowOperationType.Duplicate,
                AllowOperationType.Export,
                AllowOperationType.ExportData
            },
            dbContext,
            usersService)
    {
    }

    public override async Task<bool> CheckAsync(Application resource, AllowOperationType accessOperation, string userId = default, CancellationToken cToken = default)
    {
        // Every later check uses the returned id rather than the argument, which defaults to null,
        // so this must run first.
        userId = await PrepareUserIdAsync(userId);
        var isAdminUser = await IsAdminUserAsync(userId);
        // The licence result is computed once for the requested operation and reused by every
        // branch; admins bypass it.
        var hasAccessByLicense =
            await HasAccessByLicenseAsync(
                userId,
                accessOperation,
                cToken);

        // Uses the loaded Directory navigation when present, otherwise loads it by DirectoryId;
        // SingleAsync throws if no such directory row exists.
        var directory = resource.Directory ??
                        await DbContext.Directories.SingleAsync(x => x.Id == resource.DirectoryId, cToken);
        // A shared directory always qualifies; a personal one only when it belongs to this user
        // and is not locked, so a locked personal directory blocks even admins for Read, Update
        // and Delete.
        bool hasAccessToDirectory = directory.DirectoryType == DirectoryType.Shared ||
                                    (directory.IsPersonalToUser(userId) && !directory.Locked);

        switch (accessOperation)
        {
            // Create is considered only in the user's own personal directory, whether locked or
            // not; then an admin passes, or a licensed user with a Create grant requested with a
            // null resource id. Any other directory falls through to the final false.
            case AllowOperationType.Create:
                // Client can create only personal application
                if (directory.IsPersonalToUser(userId))
                {
                    return isAdminUser || hasAccessByLicense &&
                        await base.HasAccessByRelationshipAsync(
                            userId,
                            ResourceType,
                            accessOperation,
                            null,
                            cToken);
                }

                break;

            case AllowOperationType.Read:
                // Read needs two grants, one on this application and one for reading its
                // directory; && skips the second query when the first fails.
                bool hasAccessByRelation = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource.Id.ToString(), cToken)
                 && await HasAccessByRelationshipAsync(userId, ResourceType.Directory, AllowOperationType.Read, directory.Id.ToString(), cToken);

                // Even admins need the directory test to pass; non-admins also need the licence
                // and both grants.
                return hasAccessToDirectory &&
                       (isAdminUser ||
                        hasAccessByLicense &&
                        hasAccessByRelation);

            case AllowOperationType.Update:
            case AllowOperationType.Delete:
                // Update and Delete check only the application grant, not a directory grant.
                hasAccessByRelation = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource.Id.ToString(), cToken);

                return hasAccessToDirectory &&
                       (isAdminUser ||
                        hasAccessByLicense &&
                        hasAccessByRelation);

            // Publish ignores the directory: admins return before any relationship query, others
            // need the licence and a Publish grant.
            case AllowOperationType.Publish:
                if (isAdminUser)
                {
                    return true;
                }

                hasAccessByRelation = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource.Id.ToString(), cToken);

                return hasAccessByLicense &&
                       hasAccessByRelation;

            case AllowOperationType.Duplicate:
            case AllowOperationType.ExportData:
                if (isAdminUser)
                {
                    return true;
                }

                // Both the operation's own grant and a Read grant on the same application are
                // required, e.g. a user granted ExportData but not Read is refused.
                hasAccessByRelation = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource.Id.ToString(), cToken)
                    && await HasAccessByRelationshipAsync(userId, ResourceType, AllowOperationType.Read, resource.Id.ToString(), cToken);

                return hasAccessByLicense &&
                       hasAccessByRelation;
        }

        // Reached by Create outside the user's personal directory and by operations without a
        // case, including ChangeOwner and Export.
        return false;
    }

    /// <summary>
    /// The Where conditions are composed into the caller's query and only evaluated when it is
    /// enumerated; the captured id lists become part of that query.
    /// </summary>
    public override async Task<IQueryable<Application>> AddAccessFilterAsync(
        IQueryable<Application> resourcesQuery,
        AllowOperationType accessOperation,
        string userId = default,
        CancellationToken cToken = default)
    {
        // Starts as an empty in-memory query, so any operation or user that no branch accepts gets
        // no rows.
        var resultQuery = Enumerable.Empty<Application>().AsQueryable();

        userId = await PrepareUserIdAsync(userId);
        var isAdminUser = await IsAdminUserAsync(userId);

        var hasAccessByLicense =
            await HasAccessByLicenseAsync(
                userId,
                accessOperation,
                cToken);

        switch (accessOperation)
        {
            case AllowOperationType.Create:
                // Client can create only personal application
                if ((isAdminUser || hasAccessByLicense &&
                     await base.HasAccessByRelationshipAsync(
                         userId,
                         ResourceType.Application,
                         AllowOperationType.Create,
                         null,
                         cToken)))
                {
                    // Unlike CheckAsync, this filter does not test Locked: every application in
                    // the user's personal directory passes.
                    resultQuery = resourcesQuery.Where(x => x.Directory.DirectoryType == DirectoryType.Personal && x.Directory.OwnerId == userId);
                }

                break;

            case AllowOperationType.Read:
                // Admins skip licence and grant lists but still see only shared applications and
                // their own unlocked personal ones.
                if (isAdminUser)
                    resultQuery = resourcesQuery
                            .Where(
                                x => x.Directory.DirectoryType == DirectoryType.Shared ||
                                    (x.Directory.DirectoryType == DirectoryType.Personal  && x.Directory.OwnerId == userId && !x.Directory.Locked));
                else if (hasAccessByLicense)
                {
                    var allowedDirectoriesIds =
                        await GetAllowedResourceIdsAsync(
                            userId,
                            ResourceType.Directory, AllowOperationType.Read, cToken);

                    var allowedResourceIds =
                        await GetAllowedResourceIdsAsync(
                            userId,
                            ResourceType,
                            accessOperation,
                            cToken);

                    // A null entry in either id list matches every id of that type; otherwise the
                    // id must appear as a string. Directory grants matter only for shared
                    // directories, since the user's unlocked personal directory needs none.
                    // Example: directory ids {"4"} and application ids {null} admit every
                    // application in shared directory 4 plus the user's own.
                    resultQuery = resourcesQuery
                            .Where(
                                x =>((x.Directory.DirectoryType == DirectoryType.Shared && (allowedDirectoriesIds.Contains(null) || allowedDirectoriesIds.Contains(x.DirectoryId.ToString()))) ||
                                    (x.Directory.DirectoryType == DirectoryType.Personal && x.Directory.OwnerId == userId && !x.Directory.Locked)) &&
                                    (allowedResourceIds.Contains(null) || allowedResourceIds.Contains(x.Id.ToString())));
                }

                break;

            case AllowOperationType.Update:
            case AllowOperationType.Delete:
                // This directory restriction applies to everyone, admins included, before any
                // grant filtering.
                resultQuery = resourcesQuery
                        .Where(
                            x => x.Directory.DirectoryType == DirectoryType.Shared ||
                                (x.Directory.DirectoryType == DirectoryType.Personal && x.Directory.OwnerId == userId && !x.Directory.Locked));
                if (!isAdminUser)
                {
                    // A grant requested with a null resource id keeps the whole directory-filtered
                    // query; without it the query is limited to listed application ids, where a
                    // null entry matches nothing because only Contains on the id is used.
                    if (hasAccessByLicense && !await base.HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, null, cToken))
                    {
                        var allowedResourceIds =
                            await GetAllowedResourceIdsAsync(
                                userId,
                                ResourceType,
                                accessOperation,
                                cToken);

                        resultQuery =
                            resultQuery
                                .Where(
                                    x => allowedResourceIds.Contains(x.Id.ToString()));
                    }
                    else if (!hasAccessByLicense)
                    {
                        // A non-admin without the licence gets no rows even though the directory
                        // filter already ran.
                        resultQuery = Enumerable.Empty<Application>().AsQueryable();
                    }
                }

                break;
            case AllowOperationType.Publish:
                if (isAdminUser)
                {
                    resultQuery = resourcesQuery;
                }
                else if (hasAccessByLicense)
                {
                    // As in CheckAsync, Publish has no directory condition; a licensed user
                    // without the blanket grant is limited to listed ids.
                    resultQuery = resourcesQuery;
                    if (!await base.HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, null, cToken))
                    {
                        var allowedResourceIds =
                            await GetAllowedResourceIdsAsync(
                                userId,
                                ResourceType,
                                accessOperation,
                                cToken);

                        resultQuery =
                         resultQuery
                             .Where(
                                 x => allowedResourceIds.Contains(x.Id.ToString()));
                    }
                }

                break;
            case AllowOperationType.Duplicate:
            case AllowOperationType.ExportData:
                if (isAdminUser)
                {
                    resultQuery = resourcesQuery;
                }
                else if (hasAccessByLicense)
                {
                    var allowedResourceIds = await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation, cToken);
                    var allowedReadResourcesIds = await GetAllowedResourceIdsAsync(userId, ResourceType, AllowOperationType.Read, cToken);
                    // The id must be covered by both the operation's list and the Read list, each
                    // treating null as all, mirroring the double check in CheckAsync; no directory
                    // condition applies.
                    resultQuery = resourcesQuery
                            .Where(
                                x => (allowedResourceIds.Contains(null) || allowedResourceIds.Contains(x.Id.ToString())) && (allowedReadResourcesIds.Contains(null) || allowedReadResourcesIds.Contains(x.Id.ToString())));
                }

                break;
        }

        return resultQuery;
    }
}
