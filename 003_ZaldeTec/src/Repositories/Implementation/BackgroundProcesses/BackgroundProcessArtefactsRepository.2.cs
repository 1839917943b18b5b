/*
 * Saves background process artefacts through the EF Core context, either by creating new rows or
 * by updating existing ones. Neither method throws. Each catches exceptions and returns an
 * OperationResult instead: Success holds the saved entity, NotFound marks a missing parent process
 * or row, and Error holds the caught exception. Only creation logs the exception before returning
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses;

/// <inheritdoc cref="IBackgroundProcessArtefactsRepository" />
public class BackgroundProcessArtefactsRepository : IBackgroundProcessArtefactsRepository
{
    private readonly ILogger<BackgroundProcessArtefact> _logger;
    /// <summary>
    /// The localizer is keyed on BackgroundProcess, and its "NotFound" entry gives the message used
    /// when an artefact's parent process does not exist.
    /// </summary>
    private readonly IStringLocalizer<BackgroundProcess> _localizer;
    private readonly ZaldeTecDatabaseContext _db;

    /// <summary>
    /// Creates a new instance of <see cref="BackgroundProcessArtefactsRepository"/>.
    /// </summary>
    /// <param name="db">Instance of <see cref="ZaldeTecDatabaseContext"/></param>
    /// <param name="logger">Instance of <see cref="ILogger{TCategoryName}"/></param>
    /// <param name="localizer">Instance of <see cref="IStringLocalizer"/></param>
    public BackgroundProcessArtefactsRepository(ZaldeTecDatabaseContext db, ILogger<BackgroundProcessArtefact> logger, IStringLocalizer<BackgroundProcess> localizer)
    {
        _db = db;
        _logger = logger;
        _localizer = localizer;
    }

    /// <inheritdoc cref="IBackgroundProcessArtefactsRepository.CreateAsync"/>
    public async Task<OperationResult<BackgroundProcessArtefact>> CreateAsync(BackgroundProcessArtefact entity,
        CancellationToken cToken = default)
    {
        try
        {
            // The parent query runs only when the navigation property is empty. When it is already
            // set, no query is made, and Add below tracks that process together with the artefact.
            if (entity != null && entity.BackgroundProcess == null)
            {
                BackgroundProcess? backgroundProcess = await _db.Set<BackgroundProcess>()
                    .FirstOrDefaultAsync(x => x.Id == entity.BackgroundProcessId, cToken);
                if (backgroundProcess == null)
                {
                    // The NotFound result carries the entity so the caller gets back what it sent.
                    // At this point nothing has been added or saved.
                    return OperationResult.NotFound(
                        new Exception(_localizer["NotFound"].ToString()), entity);
                }
            }

            _db.Add(entity);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while creating background process artefact");
            return OperationResult.Error(e);
        }
    }

    /// <inheritdoc cref="IBackgroundProcessArtefactsRepository.UpdateAsync"/>
    public async Task<OperationResult<BackgroundProcessArtefact>> UpdateAsync(int id, BackgroundProcessArtefact entity,
        CancellationToken cToken = default)
    {
        try
        {
            // The row is loaded with tracking, so SaveChangesAsync detects and writes the property
            // changes below without an Update call.
            var updateEntity =
                await _db.BackgroundProcessArtefacts.FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (updateEntity == null)
            {
                return OperationResult.NotFound();
            }

            // Only BackgroundProcessId and Name are copied from the input, and every other stored
            // column keeps its value. A new BackgroundProcessId is not looked up here; if the save
            // rejects it, the exception becomes the Error result.
            updateEntity.BackgroundProcessId = entity.BackgroundProcessId;
            updateEntity.Name = entity.Name;


            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(updateEntity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
