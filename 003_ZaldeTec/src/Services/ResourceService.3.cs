/*
 * Works out which resources of a given type a user may act on, and with which operations, from the
 * user's AccessRelationship rows and license type. Admins bypass every filter, and a FREEFORREAD
 * license restricts the user to read-style operations. GetDataRightsByIds maps each resource to
 * the names of its allowed operations joined together. For datasets, it also hides sets whose data
 * source or parent dataset the user cannot read. GetListWithAccess and GetIQueryableWithAccess
 * filter a collection by a single required operation, in memory and as a composable query
 * respectively. In those two methods, a row with a null ResourceId grants access to every resource
 * of that type.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using QLicenseCore;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services
{
    public partial class ResourceService : IResourceService
    {
        public async Task<Dictionary<T, string>> GetDataRightsByIds<T>(ResourceType resourceType, IEnumerable<T> resources, ClaimsPrincipal user, CancellationToken cToken) where T : IResource<int>
        {
            if (user.IsAdmin())
            {
                var enums = (AllowOperationType[]) Enum.GetValues(typeof(AllowOperationType));
                var listEnum = enums.Select(s => s.GetEnumDescriptionOrName()).ToList();
                // Admins get every AllowOperationType name joined with no separator. For example,
                // names Read, Update and Delete give "ReadUpdateDelete" for every resource.
                return resources.ToDictionary(d => d, d => listEnum.Aggregate((a, b) => a + b));
            }
            else
            {
                // The null-forgiving operator assumes an authenticated identity whose name
                // resolves to a user id.
                var userId = await _usersService.GetUserIdByName(user.Identity!.Name);
                var license = await _db.UserLicenseReferences
                    .Include(i => i.UserLicense)
                    .FirstOrDefaultAsync(f => f.UserId == userId, cToken);
                // This is null when the user has no license reference or that reference has no
                // license. Null never equals FREEFORREAD, so such users skip the license
                // restriction below.
                var userLicense = license?.UserLicense?.LicenseType;

                // Only rows for the requested resource type are loaded, so the filter below keeps
                // at most the five listed operations of that one type.
                IEnumerable<AccessRelationship> accesses = await _db.AccessRelationships
                    .AsNoTracking()
                    .Where(w => w.UserId == userId &&
                        w.Resource == resourceType)
                    .ToListAsync(cToken);

                // Keeps Read, Update, SetRights, Delete and ExportData rows for the five listed
                // resource types. Rows for any other type or operation are dropped, so those
                // operations never appear in the result.
                accesses = accesses
                    .Where(w => w.Resource == ResourceType.DataSet &&
                        w.AllowOperation == AllowOperationType.Read ||
                        w.Resource == ResourceType.DataSet &&
                        w.AllowOperation == AllowOperationType.Update ||
                        w.Resource == ResourceType.DataSet &&
                        w.AllowOperation == AllowOperationType.SetRights ||
                        w.Resource == ResourceType.DataSet &&
                        w.AllowOperation == AllowOperationType.Delete ||
                        w.Resource == ResourceType.DataSet &&
                        w.AllowOperation == AllowOperationType.ExportData ||
                        w.Resource == ResourceType.ReportTemplate &&
                        w.AllowOperation == AllowOperationType.Read ||
                        w.Resource == ResourceType.ReportTemplate &&
                        w.AllowOperation == AllowOperationType.Update ||
                        w.Resource == ResourceType.ReportTemplate &&
                        w.AllowOperation == AllowOperationType.SetRights ||
                        w.Resource == ResourceType.ReportTemplate &&
                        w.AllowOperation == AllowOperationType.Delete ||
                        w.Resource == ResourceType.ReportTemplate &&
                        w.AllowOperation == AllowOperationType.ExportData ||
                        w.Resource == ResourceType.DataSource &&
                        w.AllowOperation == AllowOperationType.Read ||
                        w.Resource == ResourceType.DataSource &&
                        w.AllowOperation == AllowOperationType.Update ||
                        w.Resource == ResourceType.DataSource &&
                        w.AllowOperation == AllowOperationType.SetRights ||
                        w.Resource == ResourceType.DataSource &&
                        w.AllowOperation == AllowOperationType.Delete ||
                        w.Resource == ResourceType.DataSource &&
                        w.AllowOperation == AllowOperationType.ExportData ||
                        w.Resource == ResourceType.Operation &&
                        w.AllowOperation == AllowOperationType.Read ||
                        w.Resource == ResourceType.Operation &&
                        w.AllowOperation == AllowOperationType.Update ||
                        w.Resource == ResourceType.Operation &&
                        w.AllowOperation == AllowOperationType.SetRights ||
                        w.Resource == ResourceType.Operation &&
                        w.AllowOperation == AllowOperationType.Delete ||
                        w.Resource == ResourceType.Operation &&
                        w.AllowOperation == AllowOperationType.ExportData ||
                        w.Resource == ResourceType.SubDataset &&
                        w.AllowOperation == AllowOperationType.Read ||
                        w.Resource == ResourceType.SubDataset &&
                        w.AllowOperation == AllowOperationType.Update ||
                        w.Resource == ResourceType.SubDataset &&
                        w.AllowOperation == AllowOperationType.SetRights ||
                        w.Resource == ResourceType.SubDataset &&
                        w.AllowOperation == AllowOperationType.Delete ||
                        w.Resource == ResourceType.SubDataset &&
                        w.AllowOperation == AllowOperationType.ExportData);

                // A free-for-read license narrows rights to Read and ExportData, whatever else the
                // rows grant.
                if (userLicense == BILicenseTypes.FREEFORREAD)
                    accesses = accesses
                        .Where(w => (w.AllowOperation == AllowOperationType.Read ||
                                    w.AllowOperation == AllowOperationType.ExportData));

                // This branch runs only when the runtime type of the resources is an IEnumerable
                // of DataSet. Other resource types skip the dataset and subset visibility checks.
                if (resourceType == ResourceType.DataSet && resources is IEnumerable<DataSet> dataSetEnumerable)
                {
                    // Subsets are checked against their parent dataset rather than a data source,
                    // so they are kept apart from ordinary sets.
                    var subsets = dataSetEnumerable
                        .Where(set => set.Type == EtlTableType.SubDataset)
                        .ToImmutableArray();
                    // This is a deferred query: the distinct data source ids, as strings, of the
                    // non-subset sets. It is enumerated again at each use below.
                    var dataSourceIds = dataSetEnumerable
                        .Except(subsets)
                        .Select(set => set.DataSourceId.ToString())
                        .Distinct();

                    var dataSourceAllowedOperations = await GetAccessOperationsDictionaryByIds(
                        user,
                        ResourceType.DataSource,
                        dataSourceIds,
                        cToken);
                    // IsOperationAllowed supplies the value selector, mapping each data source id
                    // to whether Read is allowed on it.
                    var dataSourceReadAccesses = dataSourceIds.ToDictionary(id => id, IsOperationAllowed(dataSourceAllowedOperations, AllowOperationType.Read));
                    // A non-subset set is marked as inaccessible when its data source is not
                    // readable. Every key looked up here comes from the same sets, so the indexer
                    // finds it.
                    var dataSetWithNoAccessIds = dataSetEnumerable
                        .Except(subsets)
                        .Where(set => !dataSourceReadAccesses[set.DataSourceId.ToString()])
                        .Select(set => set.Id.ToString())
                        .ToList();

                    if (subsets.Length > 0)
                    {
                        var subDataSetIds = subsets
                            .Select(set => set.Id)
                            .ToArray();
                        // Maps each subset id to its parent node's dataset id. Nodes whose parent
                        // has no dataset are excluded, so those subsets are never marked
                        // inaccessible. ToDictionaryAsync requires each subset id to appear once.
                        var subDataSetsParents = await _db.SubDatasetTreeNodes
                            .Include(n => n.Parent)
                            .Where(n => subDataSetIds.Contains(n.DatasetId!.Value) && n.Parent.DatasetId != null)
                            .ToDictionaryAsync(n => n.DatasetId!.Value, n => n.Parent.DatasetId!.Value, cToken);

                        foreach (var subsetId in subDataSetsParents.Keys)
                        {
                            // Each subset costs one sequential Read check on its parent dataset,
                            // made with the numeric user id.
                            var hasAccess = await IsResourceAccessible(
                                userId,
                                ResourceType.DataSet,
                                subDataSetsParents[subsetId].ToString(),
                                ZaldeTecOperations.Read,
                                cToken);

                            if (!hasAccess)
                            {
                                dataSetWithNoAccessIds.Add(subsetId.ToString());
                            }
                        }
                    }

                    // Removes every DataSet or SubDataset row whose string ResourceId was marked
                    // inaccessible. Rows of other resource types pass through unchanged.
                    accesses = accesses
                        .Where(w =>
                        {
                            if (w.Resource is ResourceType.DataSet or ResourceType.SubDataset)
                                return !dataSetWithNoAccessIds.Contains(w.ResourceId);

                            return true;
                        });
                }

                // With no rows left, the result is empty rather than a map of resources to blank
                // strings.
                if (!accesses.Any())
                {
                    return new Dictionary<T, string>();
                }

                // Groups the operation names by ResourceId. Resources are matched by their Id
                // converted to a string.
                var accessLookup = accesses
                    .ToLookup(a => a.ResourceId, a => a.AllowOperation.GetEnumDescriptionOrName());

                // Joins the names in row order, so rows Read and Delete for resource "7" give
                // "ReadDelete". Aggregate needs at least one row for every resource passed in.
                var dataRight = resources.ToDictionary(d => d, d => accessLookup[d.Id.ToString()].ToList().Aggregate((a, b) => a + b));
                return dataRight;
            }
        }

        /// <summary>
        /// Filters an in-memory sequence down to the resources on which the user holds the one
        /// operation named by the requirement.
        /// </summary>
        public async Task<List<T>> GetListWithAccess<T>(
            string userId,
            ResourceType resource,
            ZaldeTecOperationAuthorizationRequirement requirement,
            IEnumerable<T> resources,
            CancellationToken cToken)
            where T : IResource<int>
        {
            if (await _usersService.IsUserInAdminRole(userId))
                return resources.ToList();

            // Only rows for this exact operation count, so holding Update does not imply Read
            // here.
            var availableResources = await _db.AccessRelationships
                .Where(w => w.UserId == userId &&
                            w.Resource == resource &&
                            w.AllowOperation == requirement.AllowOperationType)
                .AsNoTracking()
                .Select(x => x.ResourceId)
                .ToListAsync(cToken);
            var userLicense = await _db.UserLicenseReferences
                .Include(i => i.UserLicense)
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.UserId == userId, cToken);
            var userLicenseType = userLicense?.UserLicense?.LicenseType;

            // A free-for-read user gets nothing for any operation other than Read, including
            // ExportData, which GetDataRightsByIds still allows.
            if (userLicenseType == BILicenseTypes.FREEFORREAD &&
                requirement.AllowOperationType != AllowOperationType.Read)
            {
                return new List<T>();
            }

            // A null ResourceId acts as a grant over every resource of this type, so the whole
            // input is returned.
            if (availableResources.Contains(null))
            {
                return resources.ToList();
            }

            // The comparison is against Id.ToString(), because ResourceId is stored as a string.
            resources = resources.Where(x => availableResources.Contains(x.Id.ToString()));
            return resources.ToList();
        }

        /// <summary>
        /// Does the same as GetListWithAccess but returns a query, so the caller can keep composing
        /// it before execution.
        /// </summary>
        public async Task<IQueryable<T>> GetIQueryableWithAccess<T>(
            string userId,
            ResourceType resourceType,
            ZaldeTecOperationAuthorizationRequirement requirement,
            IQueryable<T> resources,
            CancellationToken cToken)
            where T : IResource<int>
        {
            // Admin status here comes from the class's own IsUserInAdminRole rather than from
            // _usersService.
            var adminFilter = await IsUserInAdminRole(userId);
            if (adminFilter)
                return resources;
            {
                // This query is not executed here. It is embedded in the filter below, so a
                // provider that translates it can run it as a subquery.
                var allowed = _db.AccessRelationships
                    .Where(w => w.UserId == userId &&
                                w.Resource == resourceType &&
                                w.AllowOperation == requirement.AllowOperationType)
                    .Select(x => x.ResourceId)
                    .AsNoTracking();
                var userLicense = await _db.UserLicenseReferences
                    .Include(i => i.UserLicense)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.UserId == userId, cToken);
                var userLicenseType = userLicense?.UserLicense?.LicenseType;

                if (userLicenseType == BILicenseTypes.FREEFORREAD &&
                    requirement.AllowOperationType != AllowOperationType.Read)
                {
                    // The empty result is an in-memory queryable, not one backed by the database.
                    return new List<T>().AsQueryable();
                }

                // This check executes a query against AccessRelationships and, as in the list
                // version, treats a null ResourceId as access to everything.
                if (allowed.Contains(null))
                {
                    return resources;
                }

                resources = resources.Where(x => allowed.Contains(x.Id.ToString()));
                return resources;
            }
        }
    }
}
