/*
 * Decides dataset access from admin status, license and relationship grants only, with no
 * directory, ownership or parent checks, either for one dataset or as a filter over a dataset
 * query. Both methods resolve the user id first, and a grant with a null id acts as access to
 * every dataset.
 */
using Microsoft.EntityFrameworkCore;

using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers
{
    public sealed class DataSetAccessChecker
        : AccessCheckerBase<DataSet, int>
    {
        /// <summary>
        /// Registers the same five operations as dashboards, but every operation is handled by the
        /// same logic below.
        /// </summary>
        public DataSetAccessChecker(ZaldeTecDatabaseContext dbContext, IUsersService usersService)
            : base(
                ResourceType.DataSet,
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
            DataSet                      resource,
            AllowOperationType           accessOperation,
            string                       userId = null,
            CancellationToken            cToken = default(CancellationToken)
        )
        {
            userId = await PrepareUserIdAsync(userId);

            bool isAdmin = await IsAdminUserAsync(userId);

            // When resource is null the id passed is null, so the grant is checked for datasets as
            // a whole rather than one dataset.
            return isAdmin ||
            (
                (await HasAccessByLicenseAsync(userId, accessOperation, cToken) && await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource?.Id.ToString(), cToken))
            );
        }

        public override async Task<IQueryable<DataSet>> AddAccessFilterAsync(
            IQueryable<DataSet>           resourcesQuery,
            AllowOperationType            accessOperation,
            string                        userId = null,
            CancellationToken             cToken = default(CancellationToken)
        )
        {
            // Non-admins without a license for the operation get this empty in-memory queryable.
            IQueryable<DataSet> result = Enumerable.Empty<DataSet>().AsQueryable();

            userId = await PrepareUserIdAsync(userId);

            bool isAdmin = await IsAdminUserAsync(userId);

            if (isAdmin)
            {
                result = resourcesQuery;
            }
            else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
            {
                // A licensed user starts with the full query, which is kept only if a grant covers
                // all datasets (null id).
                result = resourcesQuery;

                if (!await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, null, cToken))
                {
                    // Otherwise rows are limited to ids in the user's grant list, compared as
                    // strings; an empty list yields no rows.
                    List<string> allowedResourcesIds = await GetAllowedResourceIdsAsync(userId, ResourceType, accessOperation, cToken);

                    result = resourcesQuery
                        .Where(x => allowedResourcesIds.Contains(x.Id.ToString()));
                }
            }

            return result;
        }

        #endregion
    }
}
