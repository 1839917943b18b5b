/*
 * Narrows a set of resources to those a user may access for a given resource type and operation,
 * in two forms: one composes a filter onto a query and the other filters an in-memory sequence
 * into a list. Both follow the same order of checks. Admins get everything back unfiltered. Users
 * on the Free license get nothing for operations other than Read and ExportData. An access
 * relationship with no resource id grants the whole type. Otherwise only resources whose ids
 * appear in the user's relationships are kept.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using QLicenseCore;
using System.Linq.Expressions;
using System.Security.Claims;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
    public async Task<IQueryable<T>> ApplyResourcesReadingFiltersAndStuffAsync<T>(string userId, ResourceType resourceType, IQueryable<T> resources,
        ZaldeTecOperationAuthorizationRequirement requirement, CancellationToken cToken) where T : IResource<int>
    {
        if (await _usersService.IsUserInAdminRole(userId))
            return resources;

        try
        {
            // If the user has no license reference, userLicense stays at the enum's default value.
            var license = await _db.UserLicenseReferences.Include(i => i.UserLicense).FirstOrDefaultAsync(f => f.UserId == userId, cancellationToken: cToken);
            var userLicense = default(BILicenseTypes);
            if (license is not null)
                userLicense = license.UserLicense.LicenseType;

            if (userLicense == BILicenseTypes.Free && requirement.AllowOperationType != AllowOperationType.Read && requirement.AllowOperationType != AllowOperationType.ExportData)
                return Enumerable.Empty<T>().AsQueryable();

            // A matching relationship with a null ResourceId grants the operation on every
            // resource of this type, so no per-id filtering is needed.
            if (await _db.AccessRelationships.AnyAsync(x => x.UserId == userId
                                  && ((int)x.Resource == (int)resourceType && (int)x.AllowOperation == (int)requirement.AllowOperationType) && x.ResourceId == null, cToken))
                return resources;

            // This query is not executed here. It is composed into the filter on resources, so the
            // filtering runs when the caller enumerates the result.
            var allowedResourceIds = _db.AccessRelationships
                                       .Where(x => x.UserId == userId
                                                   && ((int)x.Resource == (int)resourceType && (int)x.AllowOperation == (int)requirement.AllowOperationType)
                                                   && x.ResourceId != null)
                                       .Select(x => x.ResourceId);

            // ResourceId is compared as a string, so a resource with Id 42 is kept only if a
            // relationship stores "42".
            resources = resources.Where(x => allowedResourceIds.Contains(x.Id.ToString()));
        }
        catch (Exception)
        {
            // Any failure in the lookups yields an empty result, so errors deny access rather than
            // grant it.
            return Enumerable.Empty<T>().AsQueryable();
        }
            
        return resources;
    }

    public async Task<List<T>> GetAllowedResources<T>(ClaimsPrincipal user, ResourceType resourceType,
        IEnumerable<T> resources, ZaldeTecOperationAuthorizationRequirement requirement, CancellationToken cToken) where T : IResource<int>
    {
        var userId = _usersService.GetClaimValueFromPrincipal(user, CustomClaims.Id);
        if (await _usersService.IsUserInAdminRole(userId))
            return resources.ToList();
        
        var license = await _db.UserLicenseReferences.Include(i => i.UserLicense).FirstOrDefaultAsync(f => f.UserId == userId, cancellationToken: cToken);
        // Unlike the query variant, a user without a license reference is explicitly treated as
        // Free here.
        var userLicense = BILicenseTypes.Free;
        if (license is not null)
            userLicense = license.UserLicense.LicenseType;
        
        if (userLicense == BILicenseTypes.Free && requirement.AllowOperationType != AllowOperationType.Read && requirement.AllowOperationType != AllowOperationType.ExportData)
            return Enumerable.Empty<T>().ToList();
        
        if (await _db.AccessRelationships.AnyAsync(x => x.UserId == userId
                              && (x.Resource == (int)resourceType && (int)x.AllowOperation == (int)requirement.AllowOperationType) && x.ResourceId is null, cToken))
            return resources.ToList();
            
        // The allowed ids are loaded into a list first, then matched against the in-memory
        // resources by string form.
        var allowedResourceIds = await _db.AccessRelationships
                                   .Where(x => x.UserId ==
                                               _usersService.GetClaimValueFromPrincipal(user, CustomClaims.Id)
                                               && (x.Resource == (int)resourceType && (int)x.AllowOperation == (int)requirement.AllowOperationType)
                                               && x.ResourceId != null)
                                   .Select(x => x.ResourceId)
                                   .ToListAsync();

        return resources.Where(x => allowedResourceIds.Contains(x.Id.ToString())).ToList();
    }
}
