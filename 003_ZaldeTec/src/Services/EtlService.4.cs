/*
 * Builds the load history for one ETL table. A single query reads its jobs with a summary of their
 * logs, newest first. One batched lookup then checks which referenced users still exist, and the
 * names of missing users are marked.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    public async Task<List<DataSetEtlLoadHistoryViewModel>> GetDataSetEtlLoadHistory(int id, CancellationToken cToken = default)
    {
        var jobs = _db.DataTransferJobInfos.AsNoTracking()
            .Where(i => i.EtlTableId == id!);

        // The projection runs in the database. Casting TimeStamp to nullable makes Max return null
        // for a job with no logs rather than fail. Jobs with the same start time are ordered by
        // their latest log.
        var rows = await jobs.Select(i => new
            {
                i.Id,
                i.DateStart,
                i.Status,
                i.Comment,
                i.UserId,
                i.UserName,
                LastLog = i.DataTransferLogs.Max(l => (DateTime?)l.TimeStamp),
                HasTransfers = i.DataTransferLogs.Count > 0
            })
            .OrderByDescending(x => x.DateStart)
            .ThenByDescending(x => x.LastLog)
            .ToListAsync(cToken);

        // Distinct ids keep the lookup to one entry per user.
        var userIds = rows.Select(x => x.UserId).Distinct().ToList();
        var users = await _usersService.GetUsersByIdsAsync(userIds, cToken);
        var existingIds = new HashSet<string>();
        foreach (var u in users.Select(u => u.Id))
            existingIds.Add(u);

        var result = new List<DataSetEtlLoadHistoryViewModel>(rows.Count);
        foreach (var r in rows)
        {
            var displayName = r.UserName;
            // The suffix is added only when an id is set, that id is not among the returned users,
            // and it is not "ZALDETEC". Rows with an empty id keep their stored name.
            if (!string.IsNullOrEmpty(r.UserId) &&
                !existingIds.Contains(r.UserId) &&
                !string.Equals(r.UserId, "ZALDETEC"))
                displayName += " (Deleted)";

            result.Add(new DataSetEtlLoadHistoryViewModel
            {
                Id = r.Id,
                DateStart = r.DateStart,
                UserName = displayName,
                Status = (int)r.Status,
                Comment = r.Comment,
                HasTransfers = r.HasTransfers
            });
        }


        return result;
    }
}
