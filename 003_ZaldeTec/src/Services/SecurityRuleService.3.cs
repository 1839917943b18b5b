/*
 * Grants dataset read access under the enabled "ReadAllDatasetsInPublishedApp" rule. It finds
 * users with read access to the datasets' applications, or with any access to the new
 * application's directory. It loads existing accesses on those datasets and keeps non-shared
 * applications' accesses only for their owners. The remaining records go to the rule-specific
 * overload, and the results are saved together.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public partial class SecurityRuleService : ISecurityRuleService
{
    public async Task AddAccessByRuleReadAllDatasetInPublishApp(
        Application? application,
        ApplicationDataSet[] dataSets)
    {
        var newAppDirectoryId = application?.DirectoryId.ToString();
        var rule = await _dbContext.SecurityRules.FirstOrDefaultAsync(s => s.Enable &&
                                                                           s.Name == "ReadAllDatasetsInPublishedApp");
        if (rule == null) return;

        var applicationIdList = dataSets.Select(s => s.ApplicationId.ToString()).ToArray();
        // && binds tighter than ||, so the directory branch matches any operation, not only Read;
        // it never matches when application is null.
        var accessList = await _dbContext.AccessRelationships.AsNoTracking().Where(x =>
                x.AllowOperation == AllowOperationType.Read &&
                x.Resource == ResourceType.Application &&
                applicationIdList.Contains(x.ResourceId) ||

                newAppDirectoryId != null &&
                x.Resource == ResourceType.Directory &&
                x.ResourceId == newAppDirectoryId
        ).ToArrayAsync();

        if (accessList.Length == 0) return;

        // Existing accesses on the incoming datasets build the dictionary passed to every overload
        // call below.
        Expression<Func<AccessRelationship, bool>> whereCondition = x =>
            x.Resource == ResourceType.DataSet &&
            dataSets.Select(s => s.DataSetId.ToString()).Contains(x.ResourceId);
        var allDatasetAccesses = await _dbContext.AccessRelationships.Where(whereCondition).AsNoTracking().ToListAsync();
        var accesses = await CreateAccessToOperationDictionaryAsync(allDatasetAccesses);

        var applicationIdHs = await _dbContext.Applications.AsNoTracking().Include(x => x.Directory)
            .Where(y => y.Directory.DirectoryType == DirectoryType.Shared).Select(x => x.Id.ToString()).ToListAsync();

        // The incoming application counts as shared when its own directory is shared, even if the
        // query above did not return it.
        if (application != null && application.Directory.DirectoryType == DirectoryType.Shared &&
            !applicationIdHs.Contains(application.Id.ToString()))
            applicationIdHs.Add(application.Id.ToString());

        var savedAccessList = new List<AccessRelationship>();
        foreach (var access in accessList)
        {
            // Outside shared directories only the owner's access is used; if the application is
            // not found, the access is kept.
            if (access.Resource == ResourceType.Application && !applicationIdHs.Contains(access.ResourceId))
            {
                var app = await _dbContext.Applications.FirstOrDefaultAsync(x => x.Id.ToString() == access.ResourceId);
                if (app != null && app.OwnerId != access.UserId) continue;
            }

            // An application access yields one record for that application, a directory access one
            // per incoming dataset; three datasets give three records for that user.
            var recordForAdding = access.Resource == ResourceType.Application
                ? new List<AccessRecord>
                {
                    new(access.ResourceId, access.UserId)
                }
                : dataSets.Select(s => new AccessRecord(s.DataSetId.ToString(), access.UserId)).ToList();
            savedAccessList.AddRange(AddAccessByRuleReadAllDatasetInPublishApp(rule, access, recordForAdding, accesses, dataSets));
        }

        await SaveAccesses(savedAccessList);
    }
}
