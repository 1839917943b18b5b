/*
 * Decides whether a user may create, read, update, delete or duplicate dashboards, either for one
 * dashboard (CheckAsync) or as a filter over a dashboard query (AddAccessFilterAsync). Both
 * methods first resolve the user id through PrepareUserIdAsync and check admin status, then
 * combine the base class's license check with relationship grants on the dashboard and on its
 * parent application. Dashboards in a personal directory are decided by directory ownership and
 * the lock flag instead of by grants. The two methods state the same rules in two forms, so a rule
 * changed in one should be mirrored in the other.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers
{
    /// <summary>
    /// Binds the base checker to dashboards keyed by int; DbContext and ResourceType used below
    /// come from the base class.
    /// </summary>
    public sealed class DashboardAccessChecker
        : AccessCheckerBase<Dashboard, int>
    {
        /// <summary>
        /// Registers the five operations handled here; in both switches below an operation with no
        /// case leaves the result false or empty.
        /// </summary>
        public DashboardAccessChecker(ZaldeTecDatabaseContext dbContext, IUsersService usersService)
            : base(
                ResourceType.Dashboard,
                new[]
                {
                    AllowOperationType.Create,
                    AllowOperationType.Read,
                    AllowOperationType.Update,
                    AllowOperationType.Delete,
                    AllowOperationType.Duplicate
                },
                dbContext, usersService
            )
        {
        }

        #region AccessCheckerBase Members

        public override async Task<bool> CheckAsync(
            Dashboard                    resource,
            AllowOperationType           accessOperation,
            string                       userId = null,
            CancellationToken            cToken = default(CancellationToken)
        )
        {
            // Reuses the dashboard's attached application only if its Directory is loaded too,
            // since every branch below reads Directory; otherwise the application is fetched
            // untracked by ApplicationId, and SingleAsync throws if no row has that id.
            Application application = resource.Application != null && resource.Application.Directory != null ?
                resource.Application :
                await DbContext.Set<Application>().AsNoTracking().Include(x => x.Directory).SingleAsync(x => x.Id == resource.ApplicationId, cToken);

            // Replaces userId with the value PrepareUserIdAsync returns; every ownership and grant
            // check below uses that returned value.
            userId = await PrepareUserIdAsync( userId );

            bool   isAdmin       = await IsAdminUserAsync(userId);
            // Stays false for any operation without a case below, so such operations are denied.
            bool   isAccessAllow = false;

            switch ( accessOperation )
            {
                // Reading needs admin status, or a read license plus read grants on both this
                // dashboard and its application; directory type and lock are not consulted here.
                case AllowOperationType.Read:

                    isAccessAllow = isAdmin ||
                    (
                        await HasAccessByLicenseAsync( userId, accessOperation, cToken ) &&
                        await HasAccessByRelationshipAsync( userId, ResourceType, accessOperation, resource.Id.ToString(), cToken ) &&
                        await HasAccessByRelationshipAsync( userId, ResourceType.Application, AllowOperationType.Read, application.Id.ToString(), cToken )
                    );

                    break;

                case AllowOperationType.Create:
                case AllowOperationType.Delete:

                    // For Create the dashboard grant is checked with an empty string id rather
                    // than resource.Id; Delete checks the grant on this specific dashboard.
                    string resourceId = accessOperation == AllowOperationType.Create ?
                        string.Empty :
                        resource.Id.ToString();

                    // The user's own unlocked personal directory allows the operation outright,
                    // without any license or grant check.
                    isAccessAllow = application.Directory.IsPersonalToUser( userId ) && !application.Directory.Locked;

                    // A personal directory that failed the test above denies the operation with no
                    // further checks, even for an admin; only other directory types fall through.
                    // Example: an admin on a locked personal directory gets false from the line
                    // above, this condition is false, and the result stays false.
                    if ( !isAccessAllow && application.Directory.DirectoryType != DirectoryType.Personal )
                    {
                        isAccessAllow = isAdmin ||
                        (
                            await HasAccessByLicenseAsync( userId, accessOperation, cToken ) &&
                            await HasAccessByRelationshipAsync( userId, ResourceType, accessOperation, resourceId, cToken ) &&
                            await HasAccessByRelationshipAsync( userId, ResourceType.Application, AllowOperationType.Read, application.Id.ToString(), cToken )
                        );
                    }

                    break;

                case AllowOperationType.Update:

                    // Same personal-directory rule as Create and Delete.
                    isAccessAllow = application.Directory.IsPersonalToUser( userId ) && !application.Directory.Locked;

                    if ( !isAccessAllow && application.Directory.DirectoryType != DirectoryType.Personal )
                    {
                        // Outside personal directories, a licensed owner of the dashboard may
                        // update it without grants; anyone else also needs update on the dashboard
                        // and both read and update on its application.
                        isAccessAllow = isAdmin ||
                        (
                            await HasAccessByLicenseAsync( userId, accessOperation, cToken ) &&
                            (
                                resource.OwnerId == userId ||
                                (
                                    await HasAccessByRelationshipAsync( userId, ResourceType, accessOperation, resource.Id.ToString(), cToken ) &&
                                    await HasAccessByRelationshipAsync( userId, ResourceType.Application, AllowOperationType.Read, application.Id.ToString(), cToken ) &&
                                    await HasAccessByRelationshipAsync( userId, ResourceType.Application, AllowOperationType.Update, application.Id.ToString(), cToken )
                                )
                            )
                        );
                    }

                    break;

                case AllowOperationType.Duplicate:

                    isAccessAllow = application.Directory.IsPersonalToUser( userId ) && !application.Directory.Locked;

                    if ( !isAccessAllow && application.Directory.DirectoryType != DirectoryType.Personal )
                    {
                        // Requires a Create grant on dashboards in general (null id), a read grant
                        // on this dashboard and a read grant on its application; no update or
                        // delete grant is consulted.
                        isAccessAllow = isAdmin ||
                        (
                            await HasAccessByLicenseAsync( userId, accessOperation, cToken ) &&
                            await HasAccessByRelationshipAsync( userId, ResourceType, AllowOperationType.Create, null, cToken ) &&
                            (
                                await HasAccessByRelationshipAsync( userId, ResourceType, AllowOperationType.Read, resource.Id.ToString(), cToken ) &&
                                await HasAccessByRelationshipAsync( userId, ResourceType.Application, AllowOperationType.Read, application.Id.ToString(), cToken )
                            )
                        );
                    }

                    break;
            }

            return isAccessAllow;
        }

        public override async Task<IQueryable<Dashboard>> AddAccessFilterAsync(
            IQueryable<Dashboard>         resourcesQuery,
            AllowOperationType            accessOperation,
            string                        userId = null,
            CancellationToken             cToken = default(CancellationToken)
        )
        {
            // Starts as an empty in-memory queryable not built on resourcesQuery, so a non-admin
            // without a license, or an operation with no case, gets no rows.
            IQueryable<Dashboard> result = Enumerable.Empty<Dashboard>().AsQueryable();

            userId = await PrepareUserIdAsync(userId);

            bool isAdmin = await IsAdminUserAsync(userId);

            switch (accessOperation)
            {
                case AllowOperationType.Read:

                    if (isAdmin)
                    {
                        // Admins see every public dashboard but only their own private ones; other
                        // users' private dashboards stay hidden even from admins.
                        result = resourcesQuery
                            .Where(x => x.IsPublic || !x.IsPublic && x.OwnerId == userId);
                    }
                    else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
                    {
                        // Grants are fetched once as id lists and matched per row in the query; a
                        // null entry in a list admits every id, as the Contains(null) tests below
                        // show.
                        List<string> allowedResourcesIds        = await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation, cToken);
                        List<string> allowedReadApplicationsIds = await GetAllowedResourceIdsAsync(userId, ResourceType.Application, accessOperation, cToken);

                        // Because && binds tighter than ||, this reads as (public and application
                        // granted and dashboard granted) or (private and owned by the user); a
                        // user's own private dashboards need no grants.
                        result = resourcesQuery
                            .Where
                            (
                                x => x.IsPublic &&
                                (
                                    allowedReadApplicationsIds.Contains(null) || allowedReadApplicationsIds.Contains(x.ApplicationId.ToString()) ) &&
                                    (
                                        allowedResourcesIds.Contains(null) || allowedResourcesIds.Contains(x.Id.ToString())
                                ) ||
                                    (
                                        !x.IsPublic && x.OwnerId == userId
                                    )
                            );
                    }

                    break;

                case AllowOperationType.Create:
                case AllowOperationType.Delete:

                    if (isAdmin)
                    {
                        // For admins only directory type and ownership matter: any shared
                        // directory, or the admin's own unlocked personal one.
                        result = resourcesQuery
                            .Where
                            (
                                x =>
                                    x.Application.Directory.DirectoryType == DirectoryType.Shared ||
                                    (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                            );
                    }
                    else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
                    {
                        // The dashboard list is fetched for the requested operation (Create or
                        // Delete), while the application list is always for Read, matching
                        // CheckAsync.
                        List<string> allowedResourcesIds        = await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation, cToken);
                        List<string> allowedReadApplicationsIds = await GetAllowedResourceIdsAsync(userId, ResourceType.Application, AllowOperationType.Read, cToken);

                        // Shared rows need both the application and the dashboard grant; personal
                        // rows are admitted only when the directory is the user's own and
                        // unlocked, with no grants needed.
                        result = resourcesQuery
                            .Where(x =>  (x.Application.Directory.DirectoryType == DirectoryType.Shared &&
                                        (
                                           allowedReadApplicationsIds.Contains(null) || allowedReadApplicationsIds.Contains(x.ApplicationId.ToString())) && 
                                            (
                                                allowedResourcesIds.Contains(null) || allowedResourcesIds.Contains(x.Id.ToString())
                                            )
                                    ) ||
                                            (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                                    );
                    }

                    break;

                case AllowOperationType.Update:

                    if (isAdmin)
                    {
                        result = resourcesQuery
                            .Where(x => x.Application.Directory.DirectoryType == DirectoryType.Shared ||
                                        (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                                    );
                    }
                    else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
                    {
                        // Three lists mirror CheckAsync's Update case: dashboard update grants,
                        // then read and update grants on applications.
                        List<string> allowedResourcesIds = await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation, cToken);
                        List<string> allowedReadApplicationsIds = await GetAllowedResourceIdsAsync(userId, ResourceType.Application, AllowOperationType.Read, cToken);
                        List<string> allowedUpdateApplicationsIds = await GetAllowedResourceIdsAsync(userId, ResourceType.Application, AllowOperationType.Update, cToken);

                        // In a shared directory the dashboard's owner passes on ownership alone;
                        // anyone else needs a match in all three lists.
                        result = resourcesQuery
                            .Where(x => (x.Application.Directory.DirectoryType == DirectoryType.Shared && (x.OwnerId == userId || 
                                                   (allowedReadApplicationsIds.Contains(null) || allowedReadApplicationsIds.Contains(x.ApplicationId.ToString())) &&
                                                   (allowedResourcesIds.Contains(null) || allowedResourcesIds.Contains(x.Id.ToString())) &&
                                                   (allowedUpdateApplicationsIds.Contains(null) || allowedUpdateApplicationsIds.Contains(x.ApplicationId.ToString()))
                                           )) ||
                                            (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                                    );
                    }

                    break;

                case AllowOperationType.Duplicate:

                    if (isAdmin)
                    {
                        // Admin rule is the same as for Update: shared directories, or the admin's
                        // own unlocked personal directory.
                        result = resourcesQuery
                            .Where(x => x.Application.Directory.DirectoryType == DirectoryType.Shared ||
                                        (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                            );
                    }
                    else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
                    {
                        // The Create list is matched below against each dashboard's own id,
                        // alongside the read lists for dashboards and applications.
                        List<string> allowedCreateResourcesIds = await GetAllowedResourceIdsAsync(userId, ResourceType, AllowOperationType.Create, cToken);
                        List<string> allowedResourcesIds = await GetAllowedResourceIdsAsync(userId, ResourceType, AllowOperationType.Read, cToken);
                        List<string> allowedReadApplicationsIds = await GetAllowedResourceIdsAsync(userId, ResourceType.Application, AllowOperationType.Read, cToken);

                        result = resourcesQuery
                            .Where( x => (x.Application.Directory.DirectoryType == DirectoryType.Shared && 
                                            (
                                                allowedReadApplicationsIds.Contains(null) || allowedReadApplicationsIds.Contains(x.ApplicationId.ToString())) && 
                                                    (
                                                        allowedResourcesIds.Contains(null) || allowedResourcesIds.Contains(x.Id.ToString()) && 
                                                    (
                                                        allowedCreateResourcesIds.Contains(null) || allowedCreateResourcesIds.Contains(x.Id.ToString())
                                                    )
                                            )
                                     ) ||
                                            (x.Application.Directory.DirectoryType == DirectoryType.Personal && x.Application.Directory.OwnerId == userId && !x.Application.Directory.Locked)
                                    );
                    }

                    break;
            }

            // For admins and licensed users this is still a deferred query over resourcesQuery, so
            // callers can add further operators before it runs.
            return result;
        }

        #endregion
    }
}
