/*
 * Filters resources by a user's access grants and pairs granted resource ids with paths from a
 * deleted-resources view. WhereAllowOperation checks admin status, then the user's license type,
 * then a type-wide grant, then per-resource grants in the database context. WhereNotDeleted reads
 * a second context and joins the two result sets in memory by resource id.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DAL;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ExportModels.Report;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.TblBuildSettings;
using ZaldeTec.UserAuth;
using ZaldeTec.Utilities;
using QLicenseCore;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
    
    public async Task<List<T>> WhereAllowOperation<T>(IEnumerable<T> resources, ResourceType resourceType, ZaldeTecOperationAuthorizationRequirement requirement, ClaimsPrincipal user, CancellationToken cToken)
        where T : IResource<int>
    {
        // Admins skip every database lookup and get the full input.
        if (user.IsAdmin())
            return resources.ToList();

        // Materialized once so the input is enumerated a single time before the checks.
        List<T> resources1 = resources.ToList();
        try
        {
            string userId = await _usersService.GetUserIdByName(user.Identity!.Name!);
            var licenseRef = await _db.UserLicenseReferences
                .Include(i => i.UserLicense)
                .FirstOrDefaultAsync(f => f.UserId == userId, cToken);
            // Explorer licenses may only read or export; any other operation yields an empty list.
            // A user with no license reference is not blocked here.
            if (licenseRef?.UserLicense?.LicenseType == BILicenseTypes.Explorer
                && requirement.AllowOperationType is not AllowOperationType.Read and not AllowOperationType.ExportData)
            {
                return new List<T>();
            }

            // A grant with a null ResourceId covers every resource of this type for this
            // operation.
            if (await _db.AccessRelationships.AnyAsync(x => x.UserId == userId
                                   && x.Resource == resourceType
                                   && x.AllowOperation == requirement.AllowOperationType
                                   && x.ResourceId == null, cToken))
            {
                return resources1;
            }

            List<string> allowedResourceIds = await _db.AccessRelationships
                .Where(x => x.UserId == userId
                            && x.Resource == resourceType
                            && x.AllowOperation == requirement.AllowOperationType
                            && x.ResourceId != null)
                .Select(x => x.ResourceId!)
                .ToListAsync(cToken);

            // Ids are compared as strings, so a resource with Id 7 matches a grant stored as "7".
            return resources1.Where(x => allowedResourceIds.Contains(x.Id.ToString())).ToList();
        }
        catch (Exception)
        {
            // Any failure, including cancellation, denies access by returning an empty list.
            return new List<T>();
        }
    }
    
    public async Task<Dictionary<string, (string, string)>> WhereNotDeleted(ResourceType resourceType, CancellationToken cToken)
    {
        var deletedResources = await _evvivioDb.V_DeletedResources
            .Where(x => x.ResourceType == (int)resourceType)
            .Select(x => new { x.ResourceId, x.Path })
            .ToDictionaryAsync(x => x.ResourceId, x => x.Path, cToken);

        // ToDictionaryAsync throws if two grants share a ResourceId.
        var availableResources = await _db.AccessRelationships
            .Where(x => x.ResourceId != null)
            .Select(x => new { x.ResourceId, x.ResourceType })
            .ToDictionaryAsync(x => x.ResourceId!, x => x.ResourceType, cToken);

        var resources = new Dictionary<string, (string, string)>();
        foreach (var availableResource in availableResources)
        {
            // Keeps a granted id only if the deleted view also has it, pairing its resource type
            // with that path.
            if (deletedResources.TryGetValue(availableResource.Key, out var path))
            {
                resources.Add(availableResource.Key, (availableResource.Value, path));
            }
        }

        return resources;
    }

}
