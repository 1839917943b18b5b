/*
 * Keeps access relationships in step with resources that were added, modified or deleted, and
 * reads the enabled security rules. ApplyRules checks that a batch holds one known resource type
 * and finds its ResourceType key. It then branches on the change type. Added resources get
 * creation accesses plus default-rule accesses, saved together. Modified resources are checked
 * property by property for directory-id or name changes. Deleted resources have their rule
 * accesses removed by id.
 */
using ZaldeTec.Database.Models.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccessRelationship = ZaldeTec.Models.AccessRelationship;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {

        #region ApplyDefaultRules

        /// <summary>
        /// An empty or null batch returns at once. A mixed or unregistered type throws
        /// ArgumentException before any database work.
        /// </summary>
        private async Task ApplyRules(IReadOnlyList<IResource<int>> resources, ChangeType changeType, CancellationToken cToken)
        {
            // If no resource is given, then skip.
            if (resources.IsNullOrEmpty()) return;

            // Get resource type.
            var type = resources.First().GetType();

            if (!ResourceTypes.ContainsValue(type))
                throw new ArgumentException("Unknown resource type.", "resources");

            // The batch type is taken from the first element, so every element must share that
            // exact runtime type, not just a base type.
            if (resources.Any(r => r.GetType() != type))
                throw new ArgumentException("Resources must be of the same type.", "resources");

            KeyValuePair<ResourceType, Type> pairOfResourceTypeAndType = ResourceTypes.First(p => p.Value == type);
            var resourceType = pairOfResourceTypeAndType.Key;

            switch (changeType)
            {
                // Grant accesses for newly created resources.
                case ChangeType.Added:
                    {
                        var accessRelationships = await AddAccessesByCreateEntitiesAsync(resources, resourceType, cToken);

                        // Default-rule accesses are built from the new accesses without saving,
                        // then appended so that one save covers both sets.
                        accessRelationships.AddRange(await this.ApplyDefaultRulesByCreateAccessV2(accessRelationships, SaveOption.NotSave));

                        await SaveAccesses(accessRelationships);
                        break;
                    }

                // Refresh accesses for updated resources.
                case ChangeType.Modified:
                    // Iterate through each resource, and find and the matching security rules.
                    foreach (var resource in resources)
                    {
                        // The entry's original and current property values come from the context's
                        // change tracking, so a change is seen only if the resource is tracked.
                        var dbEntity = _dbContext.Entry(resource);
                        var triggerFilterUpdate = false;

                        foreach (var property in dbEntity.Properties)
                        {
                            // Properties that were null before are skipped, so a property going
                            // from null to a value never triggers either branch.
                            if (property.OriginalValue == null) continue;

                            // updated on directoryId
                            if (property.Metadata.Name == TriggeringPropertyDirectoryId && !property.OriginalValue.Equals(property.CurrentValue))
                            {
                                // The cast through object throws InvalidCastException if a
                                // resource that is not an Application has a changed directory-id
                                // property.
                                var application = (Application)(object)resource;

                                await AddAccessesByDirectoryRuleAsync(application);
                                await AddAccessesByExportDataRuleAsync(application);

                                var applicationDataSets = await _dbContext.ApplicationDataSets
                                    .Where(s => s.ApplicationId == resource.Id)
                                    .ToArrayAsync();

                                await AddAccessToReadAllDatasetAsync(applicationDataSets, application);
                                await AddAccessByReadAllDashboardsAsync(application);
                            }

                            else if (property.Metadata.Name == TriggeringPropertyName && !property.OriginalValue.Equals(property.CurrentValue))
                            {
                                triggerFilterUpdate = true;
                                // Leaving the loop stops the scan, so properties after a changed
                                // name are not checked for a directory-id change.
                                break;
                            }
                        }

                        // No filter related update is triggered on this resource, skip this iteration.
                        if (!triggerFilterUpdate)
                            continue;

                        // Runs only when the name changed. It persists tracked changes before the
                        // filter-based rules for this resource are updated.
                        await _dbContext.SaveChangesAsync();

                        // Update rules with filters.
                        await UpdateRules(resource, resourceType);
                    }

                    break;

                // Remove accesses of deleted resources.
                case ChangeType.Deleted:

                    // Ids are turned into strings, lazily, for the removal call.
                    var resourceIds = resources.Select(r => r.Id.ToString());

                    // Remove all access under dataset rule
                    await UnApplyRulesByDeleteResourcesAsync(resourceIds, resourceType, cToken);

                    break;
            }
        }
        #endregion


        public async Task<IEnumerable<SecurityRule>> GetSecurityRules(CancellationToken cToken)
        {
            // Returns enabled rules that are default rules or whose UserFilter JSON array holds an
            // element with Attribute "UserGroup.Name" or "UserGroup.Id". JsonContains matches on
            // containment, so other keys in that element do not matter.
            return await _dbContext.SecurityRules
                    .Where(x =>
                        x.Enable &&
                        (x.SecurityRuleType == SecurityRuleType.DefaultRule
                        || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]")
                        || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]")))
                    .ToListAsync(cToken);
        }

    }
}
