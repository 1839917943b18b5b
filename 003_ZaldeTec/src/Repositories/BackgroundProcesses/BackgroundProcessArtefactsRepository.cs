/*
 * Gives create, read, update and delete access to background process artefacts through the Entity
 * Framework context, wrapping every outcome in an operation result instead of letting exceptions
 * escape. Each method catches failures, logs them and returns an Error result, while a missing
 * record yields a NotFound result whose message comes from the localizer. The id-based delete
 * finds the artefact and hands it to the entity-based delete, which does the removal and the save.
 * Create, update and delete each call SaveChangesAsync at once, so every call is its own unit of
 * work on the shared context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.BackgroundProcesses;

public class
    BackgroundProcessArtefactsRepository : IRepository<BackgroundProcessArtefact, BackgroundProcessArtefact>
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _mapper;
    private readonly ILogger<BackgroundProcessArtefact> _logger;
    /// <summary>
    /// Messages for artefacts, such as ArtefactNotFound and NotFound, are looked up in the
    /// resources keyed to BackgroundProcess, not to the artefact type.
    /// </summary>
    private readonly IStringLocalizer<BackgroundProcess> _localizer;
    
    public BackgroundProcessArtefactsRepository(
        ZaldeTecDatabaseContext db, 
        IMapper mapper, 
        ILogger<BackgroundProcessArtefact> logger, 
        IStringLocalizer<BackgroundProcess> localizer)
    {
        _db = db;
        _mapper = mapper;
        _logger = logger;
        _localizer = localizer;
    }

    public Task<IOperationResult<IEnumerable<BackgroundProcessArtefact>>> GetAllAsync
        (CancellationToken cToken = default)
    {
        IOperationResult<IEnumerable<BackgroundProcessArtefact>> result;
        try
        {
            // The token is checked only here, before the result is built; nothing later in this
            // method observes it.
            if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);
            
            // The set is returned as a query, not a loaded list, so the database is read only when
            // the caller enumerates it, and errors raised then are not caught here.
            result = OperationResult.Success(
                (IEnumerable<BackgroundProcessArtefact>) _db.Set<BackgroundProcessArtefact>(), null);

        }
        catch (OperationCanceledException oceExc)
        {
#pragma warning disable CA1848
            _logger.LogInformation(oceExc,
                "An cancel occurred while get all background process artefacts");
#pragma warning restore CA1848
            // Abort carries no data, so a cancelled caller gets no partial list.
            result = OperationResult.Abort<IEnumerable<BackgroundProcessArtefact>>(null);
        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            _logger.LogError(exc,
                "An error occurred while get background process artefacts");
#pragma warning restore CA1848

            result = OperationResult.Error<IEnumerable<BackgroundProcessArtefact>>(exc);
        }

        // Nothing here awaits, so the result built synchronously is handed back as an already
        // completed task.
        return Task.FromResult(result);
    }

    public async Task<IOperationResult<BackgroundProcessArtefact>> GetAsync(int id,
        CancellationToken cToken = default)
    {
        IOperationResult<BackgroundProcessArtefact> result;
        try
        {
            // FindAsync first checks entities the context already tracks and queries the database
            // only when the key is not among them.
            var res =
                await _db.Set<BackgroundProcessArtefact>().FindAsync(new object[] {id}, cToken);

            // On a miss the NotFound result carries res, which is null at this point.
            result = res != null
                ? OperationResult.Success(res, null)
                : OperationResult.NotFound<BackgroundProcessArtefact>(
                    new Exception(_localizer["ArtefactNotFound"].ToString()), res);

        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            _logger.LogError(exc,
                "An error occurred while get background process artefact");
#pragma warning restore CA1848

            result = OperationResult.Error<BackgroundProcessArtefact>(exc);
        }

        return result;
    }

    public async Task<IOperationResult<BackgroundProcessArtefact>> CreateAsync
        (BackgroundProcessArtefact entity, CancellationToken cToken = default)
    {
        IOperationResult<BackgroundProcessArtefact> result;
        try
        {
            // Matches only a non-null entity whose navigation is unset; a set navigation is used
            // as given and skips the lookup. Example: an artefact with BackgroundProcessId 7 and
            // no navigation triggers a query for Id 7, and if none exists NotFound returns the
            // entity unsaved.
            if (entity is {BackgroundProcess: null})
            {
                var backgroundProcess = await _db.Set<BackgroundProcess>().FirstOrDefaultAsync
                (x => x.Id.Equals(entity.BackgroundProcessId), cToken);

                if (backgroundProcess == null)
                    return OperationResult.NotFound<BackgroundProcessArtefact>(
                        new Exception(_localizer["NotFound"].ToString()), entity);
            }


            // Add marks the entity, and any related entities reachable from it, as Added; nothing
            // is written until the save below.
            _db.Add(entity);

            await _db.SaveChangesAsync(cToken);

            result = OperationResult.Success(entity, null);
        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            // A cancelled token also lands here as OperationCanceledException and is reported as
            // an Error, not as the Abort that GetAllAsync returns.
            _logger.LogError(exc,
                "An error occurred while creating background process artefact");
#pragma warning restore CA1848
            result = OperationResult.Error<BackgroundProcessArtefact>(exc);
        }

        return result;
    }

    public async Task<IOperationResult<BackgroundProcessArtefact>> UpdateAsync
        (int id, BackgroundProcessArtefact entity, CancellationToken cToken = default)
    {
        IOperationResult<BackgroundProcessArtefact> result;
        try
        {
            // The stored row is loaded and tracked so the incoming values can be copied onto it.
            var dbArtefact = await _db.Set<BackgroundProcessArtefact>()
                .FirstOrDefaultAsync(x => x.Id.Equals(id), cToken);

            if (dbArtefact == null)
                return OperationResult.NotFound<BackgroundProcessArtefact>(
                    new Exception(_localizer["ArtefactNotFound"].ToString()), entity);
            
            // Copies values from the incoming entity onto the loaded row as the mapping
            // configuration defines.
            _mapper.Map(entity, dbArtefact);

            _db.Update(entity);

            await _db.SaveChangesAsync(cToken);

            // The result holds the entity passed in, not the row loaded from the database.
            result = OperationResult.Success(entity, null);
        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            _logger.LogError(exc,
                "An error occurred while updating background process artefact");
#pragma warning restore CA1848
            result = OperationResult.Error<BackgroundProcessArtefact>(exc);
        }

        return result;
    }

    public async Task<IOperationResult<BackgroundProcessArtefact>> DeleteAsync(int id,
        CancellationToken cToken = default)
    {
        IOperationResult<BackgroundProcessArtefact> result;
        try
        {
            var artefact = await _db.Set<BackgroundProcessArtefact>().FindAsync(new object[] {id}, cToken);

            // The entity overload has its own catch, so removal and save errors are logged and
            // returned there; this outer catch only sees failures of the lookup.
            result = artefact != null
                ? await DeleteAsync(artefact, cToken)
                : OperationResult.NotFound<BackgroundProcessArtefact>(
                    new Exception(_localizer["ArtefactNotFound"].ToString()), artefact);
        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            _logger.LogError(exc,
                "An error occurred while deleting background process artefact");
#pragma warning restore CA1848
            result = OperationResult.Error<BackgroundProcessArtefact>(exc);
        }

        return result;
    }

    public async Task<IOperationResult<BackgroundProcessArtefact>> DeleteAsync(BackgroundProcessArtefact entity,
        CancellationToken cToken = default)
    {
        IOperationResult<BackgroundProcessArtefact> result;
        try
        {
            // Remove marks the entity Deleted, attaching it first if the context does not yet
            // track it; the row is removed by the save that follows.
            _db.Remove(entity);

            await _db.SaveChangesAsync(cToken);

            result = OperationResult.Success(entity, null);
        }
        catch (Exception exc)
        {
#pragma warning disable CA1848
            _logger.LogError(exc,
                "An error occurred while deleting background process artefact");
#pragma warning restore CA1848
            result = OperationResult.Error<BackgroundProcessArtefact>(exc);
        }

        return result;
    }
}
