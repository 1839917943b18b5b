/*
 * Reads and updates subscriptions that tie a subscriber to a background process.
 * GetFinishedUnreadAsync only builds a query for one user's subscriptions whose process has an end
 * time and whose completion has not been notified; it runs when the caller enumerates it, so
 * database errors appear there rather than in this method's catch blocks. UpdateAsync loads a
 * subscription tracked, copies three fields from the given entity onto it and saves, returning
 * NotFound or Error results instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses;

public class BackgroundProcessSubscriptionsRepository : IBackgroundProcessSubscriptionsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<BackgroundProcessSubscription> _logger;

    public BackgroundProcessSubscriptionsRepository(
        ZaldeTecDatabaseContext db,
        ILogger<BackgroundProcessSubscription> logger)
    {
        _db = db;
        _logger = logger;
    }
    
    
    public Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetFinishedUnreadAsync(string userId, CancellationToken cToken = new CancellationToken())
    {
        IOperationResult<IQueryable<BackgroundProcessSubscription>> result;
        try
        {
            // Because the query is deferred, this check is the only point in the method where
            // cancellation is observed; it turns into an Abort result.
            cToken.ThrowIfCancellationRequested();

            // A set DateTimeEnd marks the process as finished; the Include means BackgroundProcess
            // is loaded when the caller runs the query.
            result = OperationResult.Success(_db.Set<BackgroundProcessSubscription>().Include(bps => bps.BackgroundProcess)
                .Where(bps => bps.SubscriberId == userId && !bps.IsNotifiedOfCompletion && bps.BackgroundProcess.DateTimeEnd.HasValue));
        }
        catch (OperationCanceledException ocex)
        {
            _logger.LogInformation(ocex, "An cancel occurred while get background process subscriptions");
            result = OperationResult.Abort<IQueryable<BackgroundProcessSubscription>>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while get background processes subscriptions");
            result = OperationResult.Error<IQueryable<BackgroundProcessSubscription>>(ex);
        }

        // Nothing is awaited, so the result is wrapped in a completed task.
        return Task.FromResult(result);
    }
    
    
    public async Task<OperationResult<BackgroundProcessSubscription>?> UpdateAsync(int id, BackgroundProcessSubscription entity, CancellationToken cToken = default(CancellationToken))
    {
        try
        {
            BackgroundProcessSubscription? updateEntity = await _db.BackgroundProcessSubscriptions.FirstOrDefaultAsync(x => x.Id == id, cToken);
            if (updateEntity == null)
            {
                return OperationResult.NotFound();
            }

            // Only these three fields are copied; the Id and any other values on the passed entity
            // are ignored.
            updateEntity.BackgroundProcessId = entity.BackgroundProcessId;
            updateEntity.SubscriberId = entity.SubscriberId;
            updateEntity.IsNotifiedOfCompletion = entity.IsNotifiedOfCompletion;
            
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(updateEntity);
        }
        catch (Exception ex)
        {
            // Errors here are returned without logging, unlike GetFinishedUnreadAsync.
            return OperationResult.Error(ex);
        }
    }
}
