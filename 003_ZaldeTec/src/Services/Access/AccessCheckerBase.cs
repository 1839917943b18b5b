/*
 * Decides which entities of one resource type a user may see or act on, and with which operations.
 * Each public check runs the same steps: resolve the user id, let admins through, ask the user's
 * license which operations it permits, then match those operations against the user's rows in the
 * AccessRelationship set. A relationship row whose ResourceId is null grants the operation on
 * every resource of the type, while a row with an id grants it on that one resource only. Ids are
 * compared as strings, so entity ids are turned into strings with ToString before matching.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Extensions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Filters;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using QLicenseCore;
using ZaldeTec.Core.Interfaces.Models;
using System.Linq;

namespace ZaldeTec.Services.Access
{
    /// <summary>
    /// Derived checkers pass in their resource type and the full operation set. They can override
    /// the public methods and the per-entity relationship check.
    /// </summary>
    public class AccessCheckerBase<T, TId> : IAccessChecker<T, TId>
        where T : class, IEntity<TId>
    {

        /// <summary>
        /// Operations granted to the lic1 license whatever the constructor received. This means
        /// ExportData is granted even when it is not in AllowedOperations.
        /// </summary>
        protected static readonly AllowOperationType[] AllowedOperationsForBaseLicense = new[] { AllowOperationType.Read, AllowOperationType.ExportData };

        protected readonly ResourceType ResourceType;
        protected readonly ZaldeTecDatabaseContext DbContext;
        protected readonly IUsersService UsersService;
        /// <summary>
        /// Distinct operations given to the constructor. Admins and users with any license other
        /// than none or lic1 get all of these.
        /// </summary>
        protected readonly AllowOperationType[] AllowedOperations;

        /// <summary>
        /// Set from the context's AccessRelationship set. Every query below adds AsNoTracking, so
        /// the rows are read only.
        /// </summary>
        protected readonly IQueryable<AccessRelationship> AccessRelationships;

        public AccessCheckerBase(ResourceType resourceType, IEnumerable<AllowOperationType> allowedOperations, ZaldeTecDatabaseContext dbContext, IUsersService usersService)
        {
            ResourceType = resourceType;
            AllowedOperations = allowedOperations.Distinct().ToArray();
            DbContext = dbContext;
            UsersService = usersService;
            AccessRelationships = dbContext.Set<AccessRelationship>();
        }

        public virtual async Task<IQueryable<T>> AddAccessFilterAsync(IQueryable<T> resourcesQuery, AllowOperationType accessOperation, string userId = null, CancellationToken cToken = default)
        {
            // A null or blank id falls back to the current user, so callers may leave userId out.
            userId = await PrepareUserIdAsync(userId);

            // Starts empty, so a user who is neither admin nor licensed for the operation gets no
            // rows.
            IQueryable<T> result = Enumerable.Empty<T>().AsQueryable();

            var isAdminUser = await IsAdminUserAsync(userId);
            if (isAdminUser)
            {
                result = resourcesQuery;
            }
            else if (await HasAccessByLicenseAsync(userId, accessOperation, cToken))
            {
                result = resourcesQuery;

                // Only rows for this user, operation and the checker's resource type are loaded,
                // and the decision below is made in memory.
                var userResourceOperationAccesses = await GetFilteredAccessesAsync(accessOperation, userId, ResourceType, cToken);
                // A row with a null ResourceId grants the whole type, so the query stays
                // unfiltered. Otherwise it is narrowed to the ids listed in the rows. If there are
                // no rows at all, the id list is empty and the result matches nothing.
                if (!HasAccessByRelationship(userResourceOperationAccesses))
                {
                    var allowedResourcesIds = GetAllowedResourceIdsAsync(userResourceOperationAccesses);

                    // Example: rows with ResourceId "5" and "7" keep only the entities whose
                    // Id.ToString() is "5" or "7".
                    result = resourcesQuery.Where(x => allowedResourcesIds.Contains(x.Id.ToString()));
                }
            }

            return result;
        }

        protected async Task<AccessRelationship[]> GetFilteredAccessesAsync(AllowOperationType accessOperation, string userId, ResourceType resourceType, CancellationToken cToken = default)
        {
            // Exact match on resource type, operation and user, with no condition on ResourceId.
            // The returned rows therefore mix type-wide grants and per-resource grants.
            return await new AccessRelationshipFilter
            {
                Resource = new()
                {
                    Equal = resourceType
                },
                AllowOperation = new()
                {
                    Equal = accessOperation
                },
                UserId = new()
                {
                    Equal = userId
                }
            }
            .ApplyFilter(AccessRelationships.AsNoTracking())
            .ToArrayAsync(cToken);
        }

        protected async Task<string> PrepareUserIdAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                userId = await UsersService.GetCurrentUserIdAsync();
            }

            return userId;
        }

        protected async Task<bool> IsAdminUserAsync(string userId)
        {
            return await UsersService.IsUserInAdminRole(userId);
        }

        protected async Task<bool> HasAccessByLicenseAsync(string userId, AllowOperationType accessOperation, CancellationToken cToken = default)
        {
            // True only when the operation is in the license's set. A missing license yields an
            // empty set, so the result is false.
            return (await GetAllowedOperationsByLicenseAsync(userId, cToken)).Contains(accessOperation);
        }

        protected async Task<IEnumerable<AllowOperationType>> GetAllowedOperationsByLicenseAsync(string userId, CancellationToken cToken = default)
        {
            var userLic = await GetLicenseUserAsync(userId, cToken);

            var result = Enumerable.Empty<AllowOperationType>();

            // Maps the license to operations. none gives nothing, lic1 gives the fixed base pair,
            // and every other license type gives the checker's full AllowedOperations.
            switch (userLic)
            {
                // no license
                case BILicenseTypes.none:
                    break;
                // Base ZaldeTec
                case BILicenseTypes.lic1:
                    result = AllowedOperationsForBaseLicense;
                    break;
                default:
                    result = AllowedOperations;
                    break;
            }

            return result;
        }

        protected async Task<BILicenseTypes> GetLicenseUserAsync(string userId, CancellationToken cToken = default)
        {
            // Takes the first reference row for the user, together with its license.
            var userLic = await DbContext.Set<UserLicenseReference>()
                .AsNoTracking()
                .Include(i => i.UserLicense)
                .FirstOrDefaultAsync(f => f.UserId == userId, cToken);

            // A missing reference or license counts as none, so an unlicensed user gets no
            // operations rather than an exception.
            return userLic?.UserLicense?.LicenseType ?? BILicenseTypes.none;
        }

        protected async Task<bool> HasAccessByRelationshipAsync(string userId, ResourceType resourceType, AllowOperationType accessOperation, string resourceId = null, CancellationToken cToken = default)
        {
            // By default only type-wide grants match, meaning rows with a null ResourceId.
            var filter = new AccessRelationshipFilter()
            {
                Resource = new()
                {
                    Equal = resourceType
                },
                AllowOperation = new()
                {
                    Equal = accessOperation
                },
                UserId = new()
                {
                    Equal = userId
                },
                ResourceId = new()
                {
                    Equal = null
                }
            };

            // When a resource id is given, a grant for that id or a type-wide grant both count.
            if (!string.IsNullOrWhiteSpace(resourceId))
            {
                filter.ResourceId = new()
                {
                    ContainsIn = new[] { resourceId, null }
                };
            }

            return await filter
                .ApplyFilter(AccessRelationships.AsNoTracking())
                .AnyAsync(cToken);
        }

        protected virtual Task<bool> HasAccessByRelationshipAsync(string userId, ResourceType resourceType, AllowOperationType accessOperation, T resource, CancellationToken cToken)
        {
            // A null resource or null Id falls through to the type-wide check above.
            return HasAccessByRelationshipAsync(userId, resourceType, accessOperation, resource == null ? null : resource.Id?.ToString(), cToken);
        }

        protected bool HasAccessByRelationship(AccessRelationship[] userResourceOperationAccesses, string resourceId = null)
        {
            var filter = new AccessRelationshipFilter();

            // Same rule as the database overload above, applied to rows already loaded. Without an
            // id, only null-ResourceId rows make this true.
            filter.ResourceId = !string.IsNullOrWhiteSpace(resourceId) ? new() { ContainsIn = new[] { resourceId, null } } : new() { Equal = null };

            return userResourceOperationAccesses.ApplyFilter(filter).Any();
        }

        protected async Task<List<string>> GetAllowedResourceIdsAsync(string userId, ResourceType resourceType, AllowOperationType accessOperation, CancellationToken cToken = default)
        {
            // Returns the ResourceId of every matching row, so type-wide grants add null entries
            // to the list.
            return await AccessRelationships.AsNoTracking().Where(x => x.UserId == userId && x.Resource == resourceType && x.AllowOperation == accessOperation).Select(x => x.ResourceId).ToListAsync(cToken);
        }

        protected List<string> GetAllowedResourceIdsAsync(AccessRelationship[] userResourceOperationAccesses)
        {
            // Runs in memory on rows already loaded, even though its name ends in Async.
            return userResourceOperationAccesses.Select(x => x.ResourceId).ToList();
        }

        public virtual async Task<bool> CheckAsync(T resource, AllowOperationType accessOperation, string userId = null, CancellationToken cToken = default)
        {
            userId = await PrepareUserIdAsync(userId);

            // Admins pass without any license or relationship check.
            var result = await IsAdminUserAsync(userId);

            if (result == false)
            {
                var hasAccessByLicense = await HasAccessByLicenseAsync(userId, accessOperation, cToken);

                if (hasAccessByLicense)
                {
                    // Both gates must pass: the license must permit the operation, and a
                    // relationship must grant it for this resource or for the whole type.
                    hasAccessByLicense = await HasAccessByRelationshipAsync(userId, ResourceType, accessOperation, resource, cToken);
                }

                result = hasAccessByLicense;
            }

            return result;
        }

        public virtual async Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync(T resource, string userId = null, CancellationToken cToken = default)
        {
            // Stays an empty list for a non-admin whose license grants nothing.
            IEnumerable<AllowOperationType> result = new List<AllowOperationType>();

            userId = await PrepareUserIdAsync(userId);

            var isAdminUser = await IsAdminUserAsync(userId);
            if (isAdminUser)
            {
                (result as List<AllowOperationType>).AddRange(AllowedOperations);
            }
            else
            {
                // Only operations the license allows are looked up, so relationship rows for other
                // operations are ignored.
                var allowedOperations = await GetAllowedOperationsByLicenseAsync(userId, cToken);
                if (allowedOperations.Any())
                {
                    // Collects the distinct operations granted either type-wide (null id) or for
                    // this resource's id.
                    result = await new AccessRelationshipFilter
                    {
                        Resource = new()
                        {
                            Equal = ResourceType
                        },
                        AllowOperation = new()
                        {
                            ContainsIn = allowedOperations.ToArray()
                        },
                        UserId = new()
                        {
                            Equal = userId
                        },
                        ResourceId = new()
                        {
                            ContainsIn = new[] { null, resource.Id.ToString() }
                        }
                    }
                    .ApplyFilter(AccessRelationships.AsNoTracking())
                    .Select(x => x.AllowOperation)
                    .Distinct()
                    .ToListAsync(cToken);
                }
            }

            return result;
        }

        public virtual async Task<Dictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync(IQueryable<T> resources, string userId = null, CancellationToken cToken = default)
        {
            userId = await PrepareUserIdAsync(userId);

            // Keys come from running the resources query through ToDictionary. Two entries that
            // compare equal make ToDictionary throw.
            Dictionary<T, IEnumerable<AllowOperationType>> result;

            var isAdminUser = await IsAdminUserAsync(userId);
            if (isAdminUser)
            {
                // One list instance is shared as the value for every resource.
                var allowedOperations = AllowedOperations.ToList();

                result = resources.ToDictionary(key => key, values => (IEnumerable<AllowOperationType>)allowedOperations);
            }
            else
            {
                // Every resource starts with an empty set, so resources without grants still
                // appear in the result.
                result = resources.ToDictionary(key => key, value => Enumerable.Empty<AllowOperationType>());

                var allowedOperations = await GetAllowedOperationsByLicenseAsync(userId, cToken);
                if (allowedOperations.Any())
                {
                    // All of the user's rows for the type and the license's operations are loaded
                    // once, then matched per resource in memory.
                    var userResourceAccesses = await new AccessRelationshipFilter
                    {
                        Resource = new()
                        {
                            Equal = ResourceType
                        },
                        AllowOperation = new()
                        {
                            ContainsIn = allowedOperations.ToArray()
                        },
                        UserId = new()
                        {
                            Equal = userId
                        }
                    }
                    .ApplyFilter(AccessRelationships.AsNoTracking())
                    .ToListAsync(cToken);

                    foreach (var resource in result.Keys)
                    {
                        var resourceAllowedOperations = result[resource];

                        // Example: rows (null, Read) and ("3", ExportData) give resource 3 Read
                        // and ExportData, while resource 4 gets Read only.
                        var userResourceAccesses1 = userResourceAccesses.Where(x => x.ResourceId == null || x.ResourceId == resource.Id.ToString());
                        foreach (var resourceAccess in userResourceAccesses1)
                        {
                            var resourceOperation = resourceAccess.AllowOperation;

                            // The empty starting value is replaced by a new list on the first
                            // grant. Later grants are added to that list only if not already
                            // present, which keeps each operation once.
                            if (!resourceAllowedOperations.Any())
                            {
                                resourceAllowedOperations = new List<AllowOperationType> { resourceOperation };

                                result[resource] = resourceAllowedOperations;
                            }
                            else if (!resourceAllowedOperations.Contains(resourceOperation))
                            {
                                (resourceAllowedOperations as ICollection<AllowOperationType>).Add(resourceOperation);
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
