/*
 * Provides Entity Framework Core access to background processes and their subscriptions, wrapping
 * every outcome in an OperationResult (Success, NotFound, Abort or Error) instead of letting
 * exceptions escape. The list queries build a query over the shared context and hand it back
 * through Task.FromResult without running it. The single-entity methods await the database and
 * save through the same context. Failures are logged through the injected logger, and user-facing
 * messages for "NotFound" and "TiedJob" come from the localizer.
 */
using System.Security;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses;

public class BackgroundProcessesRepository : IBackgroundProcessesRepository
{
    /// <summary>
    /// Every method reads and writes through this one context, so tracked entities and pending
    /// changes are shared across calls on the same instance.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<BackgroundProcess> _logger;
    private readonly IStringLocalizer<BackgroundProcess> _localizer;
    
    
    public BackgroundProcessesRepository(
        ZaldeTecDatabaseContext db, 
        IMapper mapper, 
        ILogger<BackgroundProcess> logger,
        IStringLocalizer<BackgroundProcess> localizer)
    {
        _db = db;
        _logger = logger;
        _localizer = localizer;
    }

    /// <inheritdoc />
    public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedUnreadBySubscriberAsync(
        string userId,
        CancellationToken cToken = default)
    {
        IOperationResult<IEnumerable<BackgroundProcess>> operation;
        
        try
        {
            if (cToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cToken);
            }

            // The query starts from subscriptions and projects to their process, so it yields one
            // entry per matching subscription. A process counts as unfinished while DateTimeEnd is
            // null, and "unread" means the subscription's IsNotifiedOfCompletion flag is still
            // false.
            var notCompletedProcesses = _db.Set<BackgroundProcessSubscription>()
                .Where(bps =>
                    bps.SubscriberId == userId
                    && !bps.IsNotifiedOfCompletion
                    && !bps.BackgroundProcess.DateTimeEnd.HasValue)
                .Select(x => x.BackgroundProcess);
        
            // The query is deferred, so it runs only when the caller enumerates it. The context
            // must still be alive at that point, and errors raised then reach the caller rather
            // than the catch blocks below.
            operation = OperationResult.Success<IEnumerable<BackgroundProcess>>(notCompletedProcesses);
        }
        catch (OperationCanceledException cEx)
        {
            _logger.LogInformation(
                    cEx,
                    "An cancel occurred while get unfinished unread background processes");

             // Cancellation is checked only once, before the query is built, and is reported as
             // Abort with a null payload rather than as an error.
             operation = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
       }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, 
                "An error occurred while get unfinished unread background processes");

            operation = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
        }
    
        return Task.FromResult(operation);
    }


    public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedBySubscriberAsync(
        string userId,
        CancellationToken cToken = default)
    {
        IOperationResult<IEnumerable<BackgroundProcess>> operation;
        
        try
        {
            if (cToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cToken);
            }

            // This matches the previous method minus the IsNotifiedOfCompletion condition. It
            // returns every unfinished process the user subscribes to, whether or not they were
            // already notified.
            var notCompletedProcesses = _db.Set<BackgroundProcessSubscription>()
                .Where(bps =>
                    bps.SubscriberId == userId
                    && !bps.BackgroundProcess.DateTimeEnd.HasValue)
                .Select(x => x.BackgroundProcess);
        
            operation = OperationResult.Success<IEnumerable<BackgroundProcess>>(notCompletedProcesses);
        }
        catch (OperationCanceledException cEx)
        {
            _logger.LogInformation(
                    cEx,
                    "An cancel occurred while get unfinished unread background processes");

             operation = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
       }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, 
                "An error occurred while get unfinished unread background processes");

            operation = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
        }
    
        return Task.FromResult(operation);
    }

    public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedAsync(CancellationToken cToken = default)
    {
        IOperationResult<IEnumerable<BackgroundProcess>> operation;

        try
        {
            if (cToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cToken);
            }

            // Unlike the subscriber queries, this reads processes directly, so each unfinished
            // process appears once whatever its number of subscribers.
            var notCompletedProcesses = _db.Set<BackgroundProcess>()
                .Where(bp => 
                    !bp.DateTimeEnd.HasValue);
        
            operation = OperationResult.Success<IEnumerable<BackgroundProcess>>(notCompletedProcesses);
        }
        catch (OperationCanceledException cEx)
        {
            _logger.LogInformation(
                cEx,
                "An cancel occurred while get unfinished background processes");

            operation = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, 
                "An error occurred while get unfinished background processes");

            operation = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
        }
    
        return Task.FromResult(operation);
    }

    public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetBySubscriberAsync(
        string userId,
        CancellationToken cToken = default)
    {
        IOperationResult<IEnumerable<BackgroundProcess>> operation;
        
        try
        {
            if (cToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cToken);
            }

            // The filter keeps a process if any of its subscriptions belongs to userId, and makes
            // no check on DateTimeEnd, so finished processes are returned too. Include loads all
            // of a matching process's subscriptions, not just the user's, once the caller
            // enumerates the query.
            var notCompletedProcesses = _db.Set<BackgroundProcess>()
                .Include(x => x.Subscriptions)
                .Where(x => x.Subscriptions.Any(x => x.SubscriberId == userId));
                
            
            operation = OperationResult.Success<IEnumerable<BackgroundProcess>>(notCompletedProcesses);
        }
        catch (OperationCanceledException cEx)
        {
            _logger.LogInformation(
                cEx,
                "An cancel occurred while get background processes by subscriber");

             operation = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, 
                "An error occurred while get background processes");

            operation = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
        }
    
        return Task.FromResult(operation);
    }

    /// <inheritdoc/>
    public async Task<OperationResult<BackgroundProcess>> GetByIdAsync(
        int id,
        CancellationToken cToken = default)
    {
        try
        {
            // AsNoTracking means the returned entity is detached, so changing it and calling
            // SaveChanges here will not persist anything; use UpdateAsync instead. Artefacts and
            // Subscriptions are loaded eagerly, and the token is passed through so cancellation
            // ends up in the generic catch as an Error.
            var backgroundProcess = await _db.BackgroundProcesses
                .AsNoTracking()
                .Include(x => x.Artefacts)
                .Include(bp => bp.Subscriptions)
                .FirstOrDefaultAsync(bp => bp.Id == id, cToken);    
            
            // On a miss, the null entity is passed as the payload together with the localized
            // "NotFound" message.
            return backgroundProcess != null
                ? OperationResult.Success(backgroundProcess)
                : OperationResult.NotFound(new Exception(_localizer["NotFound"].ToString()), backgroundProcess);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while get background process");
            return OperationResult.Error<BackgroundProcess>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<OperationResult<BackgroundProcess>> CreateAsync(
        BackgroundProcess entity, 
        CancellationToken cToken = default)
    {
        try
        {
            // JobId must be unique among stored processes. For example, if a process with JobId 42
            // already exists, creating another with JobId 42 throws TiedJobException. The catch
            // below turns that into an Error result, and nothing is added or saved.
            if (_db.Set<BackgroundProcess>().Any(bp => bp.JobId == entity.JobId))
            {
                throw new TiedJobException(_localizer["TiedJob"].ToString());
            }
            
            // After SaveChangesAsync, the context keeps tracking the entity, so any
            // database-generated values such as the key are available on the returned instance.
            _db.Add(entity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while creating background process");
            return OperationResult.Error<BackgroundProcess>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<OperationResult<BackgroundProcess>> UpdateAsync(
        int id, 
        BackgroundProcess entity, 
        CancellationToken cToken = default)
    {
        try
        {
            // The entity is loaded with tracking on purpose, so the property assignments below are
            // detected and written by SaveChangesAsync without calling Update.
            var backgroundProcess = await _db.BackgroundProcesses
                .FirstOrDefaultAsync(x => x.Id == id, cToken);
            
            if(backgroundProcess == null)
            {
                return OperationResult.NotFound(
                    new Exception(_localizer["NotFound"].ToString()), entity);
            }
            
            // Only these scalar properties are copied from the input. Id, Artefacts and
            // Subscriptions on the stored row are left as they were.
            backgroundProcess.JobId = entity.JobId;
            backgroundProcess.DateTimeEnd = entity.DateTimeEnd;
            backgroundProcess.Parameters = entity.Parameters;
            backgroundProcess.Type = entity.Type;
            backgroundProcess.OwnerId = entity.OwnerId;
            backgroundProcess.DateTimeStart = entity.DateTimeStart;
            backgroundProcess.DateTimeEnd = entity.DateTimeEnd;
            await _db.SaveChangesAsync(cToken);

            // The payload is the caller's input object, not the tracked entity that was saved.
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while updating background process");
            return OperationResult.Error<BackgroundProcess>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The entity has to be loaded and tracked first so that Remove can mark it for
            // deletion. A missing id returns NotFound with no exception attached.
            var bp = await _db.BackgroundProcesses.FirstOrDefaultAsync(bp => bp.Id == id, cToken);
            
            if (bp == null)
            {
                return OperationResult.NotFound();
            }
            
            _db.BackgroundProcesses.Remove(bp);
            // Whether related subscriptions or artefacts are deleted along with the process
            // depends on the relationship configuration in the context, not on this method.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while deleting background process");
            return OperationResult.Error(ex);
        }
    }
}
