/*
 * Brings the stored group-to-connector references in line with a set of imported (sid, id) pairs.
 * The pairs are grouped by SID, the groups with those SIDs are loaded, and each group's stored
 * connector IDs are compared with the wanted ones. Missing references are queued on the context
 * and written by the final save, while extra ones are deleted in the database straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public sealed partial class ImportUserService : IImportUserService
    {
        /// <summary>
        /// Each tuple links a group SID to a connector ID; one SID may appear with several IDs.
        /// </summary>
        async Task SynchronizeGroupConnectorReferences(IEnumerable<(string sid, int id)> importedGroups, CancellationToken cToken)
        {
            // Empty SIDs are dropped, SIDs are matched ignoring case, and duplicate IDs are
            // merged: ("S-1",5), ("s-1",7), ("S-1",5) become {"S-1": [5,7]}.
            Dictionary<string, List<int>> bySid = importedGroups
                .Where(x => !string.IsNullOrEmpty(x.sid))
                .GroupBy(x => x.sid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(v => v.id).Distinct().ToList(), StringComparer.OrdinalIgnoreCase);

            // With no usable SID, nothing is queried or saved.
            if (bySid.Count == 0) return;

            List<GroupDto> groups;
            using (TraceEventsLogScope<TraceEventsLog> queryCurrentGroupMappingsScope = _traceEventsLogger.DeriveTraceEventsLogScope("Querying current groups"))
            {
                groups = await _dbContext.Groups
                    .Where(g => g.ActiveDirectorySid != null && bySid.Keys.Contains(g.ActiveDirectorySid!))
                    .Select(g => new GroupDto(g.Id, g.ActiveDirectorySid))
                    .ToListAsync(cToken);
            }

            using (TraceEventsLogScope<TraceEventsLog> synchronizeGroupConnectorReferencesScope = _traceEventsLogger.DeriveTraceEventsLogScope("Adding/deleting group connector references"))
            {
                foreach (var grp in groups)
                {
                    // The indexer finds the entry even if the stored SID differs in case, because
                    // the dictionary ignores case.
                    List<int> desired = bySid[grp.ActiveDirectorySid!];

                    List<int> current = await _dbContext.GroupConnectorReferences
                        .Where(r => r.GroupId == grp.Id)
                        .Select(r => r.UserConnectorId)
                        .ToListAsync(cToken);

                    // Example: wanted [5,7] and stored [7,9] give toAdd [5] and toRemove [9].
                    List<int> toAdd = desired.Except(current).ToList();
                    List<int> toRemove = current.Except(desired).ToList();

                    foreach (int id in toAdd)
                    {
                        _dbContext.GroupConnectorReferences.Add(new GroupConnectorReference
                        {
                            GroupId = grp.Id,
                            UserConnectorId = id
                        });
                    }

                    if (toRemove.Count > 0)
                    {
                        // ExecuteDeleteAsync runs at once, outside the change tracker, so removals
                        // do not wait for SaveChangesAsync.
                        await _dbContext.GroupConnectorReferences
                            .Where(r => r.GroupId == grp.Id && toRemove.Contains(r.UserConnectorId))
                            .ExecuteDeleteAsync(cToken);

                        // The entry is written only when something was removed; it also lists the
                        // additions.
                        _logger.LogInformation(
                            "Synchronization references of the group ID \"{id}\" and connectors during manual import:\nAdd connector Ids: {toAdd};\nRemove connector Ids: {toRemove}.",
                            grp.Id,
                            toAdd,
                            toRemove);
                    }
                }
            }

            // Commits every queued addition for all groups in one save.
            await _dbContext.SaveChangesAsync(cToken);
        }

    }
}
