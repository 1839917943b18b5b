/*
 * Works out, as strings of operation names, which operations a user may perform on resources of
 * one type: a batch form returns a string per resource ID, and a single form returns one string.
 * Administrators get every defined operation without a database lookup. For other users, the
 * user's access rows for that type are read: rows with a null resource ID apply to every resource
 * of the type. A Basic license narrows those rows to Read and ExportData before the query runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using System.Security.Claims;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
	[Obsolete("Not properly designed. Must get access in one request for list of certain resources. Do NOT use it!")]
	public async Task<Dictionary<string, string>> GetAccessForRoutes(ResourceType resourceType, IEnumerable<string> resourceIds, ClaimsPrincipal user, CancellationToken cToken)
	{
		// Every ID is validated before any lookup, so one bad ID stops the whole batch.
		foreach (var resourceId in resourceIds)
		{
			// Check valid resource ID
			ThrowIfResourceIdIsInvalid(resourceType, resourceId);
		}

		if (user.IsAdmin())
		{
			var listEnum = Enum.GetValues<AllowOperationType>().Select(x => x.GetEnumDescriptionOrName()).ToList();
			// Every requested ID maps to the same string: all operation names joined with no
			// separator.
			return resourceIds.ToDictionary(k => k, v => listEnum.Aggregate((a, b) => a + b));
		}

		var userId = await _usersService.GetUserIdByName(user.Identity.Name);
		var access = new Dictionary<string, string>();

		try
		{
			// Get accesses
			var accesses = _db.AccessRelationships.Where(x =>
				x.UserId == userId &&
				x.Resource == resourceType &&
				(resourceIds.Contains(x.ResourceId) || x.ResourceId == null));

			// Check if pro user
			var userLicenseRef = await _db.UserLicenseReferences.Include(x => x.UserLicense).FirstOrDefaultAsync(x => x.UserId == userId, cToken);
			// The filter is added to the query before it executes, so narrowed-out rows never
			// leave the database.
			if (userLicenseRef.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Basic)
			{
				accesses = accesses.Where(x => x.AllowOperation == AllowOperationType.Read || x.AllowOperation == AllowOperationType.ExportData);
			}

			// Execute SQL
			var accessList = await accesses.Select(x => new { x.ResourceId, x.AllowOperation }).ToListAsync(cToken);

			// Rows with a null resource ID are type-wide grants that apply to every requested ID.
			var common = new List<AllowOperationType>();
			foreach (var item in accessList)
			{
				if (item.ResourceId == null)
				{
					common.Add(item.AllowOperation);
				}
			}

			foreach (var resourceId in resourceIds)
			{
				// Each ID starts with only the type-wide operations; IDs that have their own rows
				// are overwritten below.
				access[resourceId] = string.Join("", common.Select(x => x.GetEnumDescriptionOrName()));
			}

			// Each dictionary key is a group object, so the resource ID is read back through its
			// Id property.
			var dict = accessList.Where(x => x.ResourceId != null).GroupBy(k => k.ResourceId, v => v.AllowOperation, (k, v) => new { Id = k, Operations = v }).ToDictionary(k => k, v => v.Operations);
			var commonSet = common.ToHashSet();

			// If resource type is visual attribute, we cannot return all, must omit additional options that are applicable only for dashboards.
			var resourceTypeMod = ResourceTypeModifiers[resourceType].ToHashSet();

			foreach (var kv in dict.Keys)
			{
				// Get operations on certain succeeded by common operation
				var operations = dict[kv].ToHashSet();

				// Resource-specific operations are cut to those the type's modifiers allow, then
				// joined with the type-wide ones. For example, if the modifiers hold only Read and
				// the rows grant Read and ExportData with no common rows, only Read's name
				// remains.
				operations = operations.Intersect(resourceTypeMod).ToHashSet();
				access[kv.Id] = string.Join("", operations.Union(commonSet).Select(x => x.GetEnumDescriptionOrName()));
			}
		}
		catch (Exception) { }

		// If an exception occurs, the entries filled in so far are returned.
		return access;
	}

	[Obsolete("Not properly designed. Must get access in one request for list of certain resources. Do NOT use it!")]
	public async Task<string> GetAccessForRoutes(ResourceType resourceType, string resourceId, ClaimsPrincipal user, CancellationToken cToken)
	{
		if (user.IsAdmin())
		{
			var listEnum = Enum.GetValues<AllowOperationType>().Select(x => x.GetEnumDescriptionOrName()).ToList();
			return listEnum.Aggregate((a, b) => a + b);
		}

		var userId = await _usersService.GetUserIdByName(user.Identity.Name);
		var access = new List<string>();

		try
		{
			// Get accesses
			var accesses = _db.AccessRelationships.Where(x =>
				x.UserId == userId &&
				x.Resource == resourceType &&
				(x.ResourceId == resourceId || x.ResourceId == null));

			// Check if pro user
			var userLicenseRef = await _db.UserLicenseReferences.Include(x => x.UserLicense).FirstOrDefaultAsync(x => x.UserId == userId, cToken);
			if (userLicenseRef.UserLicense.LicenseType == QLicenseCore.BILicenseTypes.Basic)
			{
				accesses = accesses.Where(x => x.AllowOperation == AllowOperationType.Read || x.AllowOperation == AllowOperationType.ExportData);
			}

			// Execute SQL
			var accessList = await accesses.Select(x => new { x.ResourceId, x.AllowOperation }).ToListAsync(cToken);

			// Type-wide rows and rows for this resource are added alike.
			foreach (var item in accessList)
			{
				if (item.ResourceId == null)
				{
					access.Add(item.AllowOperation.GetEnumDescriptionOrName());
				}
				else
				{
					access.Add(item.AllowOperation.GetEnumDescriptionOrName());
				}
			}
		}
		catch (Exception) { }

		// Duplicate names are dropped before joining. For A, B, C the fold gives "AB " and then
		// "AB C ".
		return access.Distinct().Aggregate((a, b) => a + b + " ");
	}
}
