/*
 * Stores and updates background process artefacts through the EF Core context. Creation checks
 * that the referenced background process exists when no navigation object is attached, then adds
 * and saves the artefact. Updating loads the stored row by id, copies the process id and name onto
 * it, and saves. Outcomes come back as OperationResult values instead of thrown exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses;

public class BackgroundProcessArtefactsRepository : IBackgroundProcessArtefactsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<BackgroundProcessArtefact> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public BackgroundProcessArtefactsRepository(ZaldeTecDatabaseContext db, ILogger<BackgroundProcessArtefact> logger, IStringLocalizer<SharedResource> localizer)
    {
        _db = db;
        _logger = logger;
        _localizer = localizer;
    }

    public async Task<OperationResult<BackgroundProcessArtefact>> CreateAsync(BackgroundProcessArtefact entity,
        CancellationToken cToken = default)
    {
        try
        {
            // The existence check runs only when the navigation property is null, so an artefact
            // that already carries a BackgroundProcess object is added without its id being looked
            // up.
            if (entity != null && entity.BackgroundProcess == null)
            {
                var attributeExiste = await _db.Set<BackgroundProcess>().FirstOrDefaultAsync(x =>
                    x.Id == entity.BackgroundProcessId,
                    cToken);

                // A missing process yields NotFound, carrying a localized message and the unsaved
                // entity.
                if (attributeExiste == null)
                    return OperationResult.NotFound(new Exception(_localizer["BackgroundProcess.NotFound"].ToString()), entity);
            }

            _db.Add(entity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (OperationCanceledException e)
        {
            // Cancellation is caught ahead of the general handler, so it is reported as Aborted
            // and is not logged.
            return new OperationResult<BackgroundProcessArtefact>(StatusOperation.Aborted, e);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while creating background process artefact");
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<BackgroundProcessArtefact>> UpdateAsync(int id, BackgroundProcessArtefact entity, 
        CancellationToken cToken = default)
    {
        try
        {
            // The row is loaded as a tracked entity, so the assignments below are what
            // SaveChangesAsync writes.
            var updateEntity = await _db.BackgroundProcessArtefacts.FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (updateEntity == null)
                return OperationResult.NotFound();


            // Only these two fields are copied, and unlike creation the new process id is not
            // checked for existence.
            updateEntity.BackgroundProcessId = entity.BackgroundProcessId;
            updateEntity.Name = entity.Name;
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(updateEntity);
        }
        catch (Exception e)
        {
            // Cancellation during an update also lands here and comes back as Error, with nothing
            // logged.
            return OperationResult.Error(e);
        }
    }
}
