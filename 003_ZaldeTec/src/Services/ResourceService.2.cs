/*
 * Works out which allowed operations a user holds on one resource or on a batch of resources, and
 * returns them as one concatenated string of operation descriptions or names. Admins get every
 * AllowOperationType value. Other users get the operations from AccessRelationships rows that
 * match their user id, the resource type and the resource id, where a row with a null ResourceId
 * matches any id. A ReadOnly license narrows the rows to Read and ExportData. The batch overload
 * also lets dashboards pick up operations granted on their related data sets.
 */
using Hangfire.Annotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
    /// <summary>
    /// دسترسی کاربر خاصی به منبع داده ای خاصی را مشخص می کند
    /// </summary>
    public async Task<string> GetOperationsFromResourceByUser(ResourceType resourceType, string resourceId, ClaimsPrincipal user, CancellationToken cToken)
    {
        // Validation runs before the admin check, so an invalid id throws even for an admin.
        ThrowIfResourceIdIsInvalid(resourceType, resourceId, nameof(resourceId));

        // Admins get every enum value's description or name, joined with no separator, in
        // declaration order.
        if (user.IsAdmin())
            return string.Join("", ((AllowOperationType[])Enum.GetValues(typeof(AllowOperationType))).Select(s => s.GetEnumDescriptionOrName()).ToList());

        var userId = await _usersService.GetUserIdByName(user.Identity.Name);

        ICollection<string> operations = new List<string>();
        try
        {
            // A row with a null ResourceId grants the operation on every resource of this type.
            // The query is only composed here and runs at the ToListAsync call further down.
            var fetchDataSets = _db.AccessRelationships.Where(w => w.UserId == userId && (ResourceType)w.Resource == resourceType && (resourceId == w.ResourceId || w.ResourceId == null));
            // If the user has no license reference row, reading UserLicense from the null result
            // throws inside the try, and the method returns an empty string.
            var userLicense = (await _db.UserLicenseReferences
                .Include(i => i.UserLicense)
                .FirstOrDefaultAsync(f => f.UserId == userId, cToken))
                .UserLicense;

            // Under a ReadOnly license, a row granting any operation other than Read or ExportData
            // is dropped, for example a row granting Write.
            if (userLicense.LicenseType == BILicenseTypes.ReadOnly)
                fetchDataSets = fetchDataSets.Where(w => w.AllowOperation == AllowOperationType.Read || w.AllowOperation == AllowOperationType.ExportData);

            operations = await fetchDataSets.Select(s => ((AllowOperationType)s.AllowOperation).GetEnumDescriptionOrName()).ToListAsync(cToken);
        }
        catch (Exception _) { }
        // Duplicates are removed and the rest are concatenated with no separator, so the rows
        // Read, Read, ExportData give the two descriptions joined once each. An empty list,
        // including one left empty by a swallowed exception, gives string.Empty.
        return operations.Count > 0 ? operations.Distinct().Aggregate((a, b) => a + b) : string.Empty;
    }

    public async Task<string> GetOperationsFromResourceByUserId(string userId, ResourceType resourceType, string resourceId, CancellationToken cToken)
    {
        ThrowIfResourceIdIsInvalid(resourceType, resourceId, nameof(resourceId));
        if (await _usersService.IsUserInAdminRole(userId))
            return string.Join("", ((AllowOperationType[])Enum.GetValues(typeof(AllowOperationType))).Select(s => s.GetEnumDescriptionOrName()).ToList());

        // The null-conditional chain makes a missing license yield null, and then no ReadOnly
        // filter is applied.
        var userLicenseType =(await _db.UserLicenseReferences
            .Include(i => i.UserLicense)
            .FirstOrDefaultAsync(f => f.UserId == userId, cToken))?.UserLicense?.LicenseType;


        ICollection<string> operations = new List<string>();
        try
        {
            IQueryable<AccessRelationship> fetchDataSets = _db.AccessRelationships.Where(w => w.UserId == userId
            && (ResourceType)w.Resource == resourceType && (resourceId == w.ResourceId || w.ResourceId == null));

            if (userLicenseType == BILicenseTypes.ReadOnly)
                fetchDataSets = fetchDataSets.Where(w => w.AllowOperation == AllowOperationType.Read || w.AllowOperation == AllowOperationType.ExportData);

            var ar = fetchDataSets;
            operations = await ar.Select(s => ((AllowOperationType)s.AllowOperation).GetEnumDescriptionOrName())
                .ToListAsync(cToken);
        }
        catch (Exception _) { }

        return operations.Count > 0 ? operations.Distinct().Aggregate((a, b) => a + b) : string.Empty;
    }


    /// <summary>
    /// یک لیست از عناصری که نرم افزار سمت کاربر باید بر اساس آن تصمیم بگیرد آن عنصر را به کاربر نمایش دهد و یا خیر
    /// در اینجا همچنین چک می شود که مجوز مشاهده و خواندن داده برای کاربر فعال است یا نه
    /// همچنین این نکته حائز اهمیت است که در داشبوردها هم چک می شود که آیا اسلایسر هایی که قرار است به کاربر نمایش داده شوند
    /// آیا کاربر به ستون هایی که در حال مشاهده است مجوز دسترسی به داده ای که آن ها به نمایش می گذارند، را دارد یا ندارد و از اینجا دستور می گیرند
    /// </summary>
    public async Task<Dictionary<T, string>> GetOperationsFromResourceByUser<T>(IEnumerable<T> resources, ResourceType resourceType, ClaimsPrincipal user, CancellationToken cToken) where T : IResource<int>
    {
        try
        {
            if (user.IsAdmin())
                return resources.ToDictionary(k => k, v => string.Join("", ((AllowOperationType[])Enum.GetValues(typeof(AllowOperationType))).Select(s => s.GetEnumDescriptionOrName()).ToList()));

            
            var userId = await _usersService.GetUserIdByName(user.Identity.Name);

            var userLicenseType = (await _db.UserLicenseReferences
                .Include(i => i.UserLicense)
                .FirstOrDefaultAsync(f => f.UserId == userId, cToken))?.UserLicense?.LicenseType;


            IQueryable<AccessRelationship> fetchDataSets = null;
            IEnumerable<DataSet> scripts = null;
            try
            {
                // Because && binds tighter than ||, a row with a null ResourceId matches whatever
                // its Resource type is. ResourceId is parsed as an int to compare it with the ids
                // of the given resources.
                fetchDataSets = _db.AccessRelationships.Where(w => w.UserId == userId
                                                                   && ((ResourceType)w.Resource == resourceType && resources.Select(s => s.Id).Contains(int.Parse(w.ResourceId)) || w.ResourceId == null));

                if (userLicenseType == BILicenseTypes.ReadOnly)
                    fetchDataSets = fetchDataSets.Where(w => w.AllowOperation == AllowOperationType.Read
                                                             || w.AllowOperation == AllowOperationType.ExportData);
                // Only this list is materialized. fetchDataSets stays a query and runs again at
                // each per-resource filter below.
                var dataSets = await fetchDataSets.ToListAsync(cToken);

                #region منابع داده ای را که ارجاع داده شده جستجو می کند
                // Rows with a null or empty ResourceId contribute an empty string instead of null
                // to the id filter.
                var rawGivenFilters = dataSets.Select(s => !string.IsNullOrEmpty(s.ResourceId) ? s.ResourceId : "" );
                #endregion

                // Holds the DataSets whose Id equals a referenced ResourceId. It is materialized
                // so that later enumerations do not query again. If anything in this block throws,
                // scripts stays null.
                scripts = (await _db.DataSets.Where(w => rawGivenFilters.Contains(w.Id)).ToListAsync(cToken)).ToImmutableArray();
            }
            catch (Exception _) { }

            Dictionary<int, int> previousIdentifier = null;
            // The Select is lazy and runs during the foreach below. For each Dashboard with a
            // non-zero Id it records the original Id as the key and Count - Id - 1 as the value,
            // then assigns that value as the new Id. With five resources, a dashboard with Id 1 is
            // recorded as 1→3 and becomes Id 3.
            var resourceReOrdered = resources.Select(s => 
            {
                if (s is Dashboard && s.Id != 0)
                {
                    previousIdentifier ??= new Dictionary<int, int>();
                    previousIdentifier.Add(s.Id, resources.Count() - s.Id - 1);
                    s.Id = resources.Count() - s.Id - 1;
                }
                return s;
            });


            Dictionary<T, string> result = new ();
            foreach (var resource in resourceReOrdered)
            {
                // Runs the stored query again, keeping only the rows whose parsed ResourceId
                // equals this resource's current Id.
                var operations = fetchDataSets
                    .Where(w => w.UserId == userId && (int?)w.Resource == (int)resourceType && resource.Id == int.Parse(w.ResourceId))
                    .Select(s => ((AllowOperationType)s.AllowOperation).GetEnumDescriptionOrName())
                    .ToList();

                var operationsList = new List<string>();

                // Resource types whose underlying value is 0 or 1 use their own rows directly.
                // Other types load the DataSet whose Id is the resource id as a string, and
                // FirstAsync throws when there is none. They then take the rows granted on that
                // DataSet.
                if ((int)resourceType <= 1)
                {
                    operationsList.AddRange(operations);
                }
                else
                {
                    var getRelatedScriptIds = await _db.DataSets.FirstAsync(f => f.Id == resource.Id.ToString(), cToken);
                    operationsList.AddRange([.. fetchDataSets
                        .Where(w => w.UserId == userId && (int?)w.Resource == (int)ResourceType.DataSet && getRelatedScriptIds.Id == w.ResourceId)
                        .Select(s => ((AllowOperationType)s.AllowOperation).GetEnumDescriptionOrName())]);
                }

                if (resource is IDashboard)
                {
                    // The slicer ids of this dashboard choose which data sets count as its data
                    // models. With no slicers, the scripts loaded earlier are used, and these may
                    // be null.
                    var getSliceIds = await _db.Sliceres
                        .Where(w => w.DashboardId == resource.Id)
                        .Select(s => s.Id)
                        .ToListAsync(cancellationToken: cToken);

                    IEnumerable<IDataModel> dataModels;
                    if (getSliceIds.Count > 0)
                        dataModels = _db.DataSets.Where(f => getSliceIds.Contains(int.Parse(f.Id)));
                    else
                        dataModels = scripts;

                    // Without a direct Read grant, the dashboard gains every operation the user
                    // holds on each of its data models. This lets data-set permissions decide what
                    // the dashboard shows.
                    if (!operationsList.Contains(AllowOperationType.Read.GetEnumDescriptionOrName()))
                    {
                        foreach (var dataModel in dataModels)
                        {
                            var operationsByScripts = fetchDataSets
                                .Where(w => w.UserId == userId
                                && w.Resource == ResourceType.DataSet && dataModel.Id == w.ResourceId)
                                .Select(s => ((AllowOperationType)s.AllowOperation).GetEnumDescriptionOrName())
                                .ToList();

                            operationsList.AddRange(operationsByScripts);
                        }
                    }
                    else
                    {
                        // Inserts a second Read entry next to the first one. The Distinct step at
                        // the end collapses it, so the output is the same.
                        operationsList.Insert(operationsList.IndexOf(AllowOperationType.Read.GetEnumDescriptionOrName()),
                                              AllowOperationType.Read.GetEnumDescriptionOrName());


                    }
                }

                // When any Id was remapped, the dictionary key is the resource found through
                // previousIdentifier using the current Id. A resource flagged as deleted gets an
                // empty string even when it has operations.
                result.Add(previousIdentifier == null ? resource : resources
                    .First(w => w.Id == previousIdentifier[resource.Id]), operationsList.Count > 0 && (bool)!resource.IsDeleted ? operationsList.Distinct().Aggregate((a, b) => a + b) : string.Empty);
            }

            // For each recorded original Id, writes the mapped value onto the Id of the result key
            // whose Id equals that original Id.
            if (previousIdentifier != null)
                foreach (var item in previousIdentifier.Keys)
                    result.First(w => w.Key.Id == item).Key.Id = previousIdentifier[item];

            return result;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}
