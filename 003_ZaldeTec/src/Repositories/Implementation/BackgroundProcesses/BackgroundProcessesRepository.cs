/*
 * Reads and writes background-process records and their subscriptions through the EF Core database
 * context, and wraps every outcome in an operation result rather than letting most exceptions
 * escape. The set-returning lookups build LINQ queries and hand them back through
 * already-completed tasks. The by-id, create, update and delete methods await the database
 * directly. Cancellation is turned into an aborted result by the set-returning methods, rethrown
 * by the single-item read, update and delete methods, and reported as an error by creation.
 * Missing rows become NotFound results, with localized messages where one is attached. All methods
 * share one context instance, so anything it tracks is written by the next SaveChangesAsync call.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses
{
    /// <summary>
    /// Implementation of the background process repository <see cref="IBackgroundProcessesRepository" />.
    /// </summary>
    public class BackgroundProcessesRepository : IBackgroundProcessesRepository
    {
        /// <summary>
        /// Shared by every method; rows loaded without AsNoTracking stay tracked here, which is
        /// what lets the update methods persist field changes by calling SaveChangesAsync.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ILogger<BackgroundProcess> _logger;
        /// <summary>
        /// Supplies the messages for the "BackgroundProcess.NotFound" and
        /// "BackgroundProcess.TiedJob" keys used in NotFound and duplicate-job results.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizer;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public BackgroundProcessesRepository(
            ZaldeTecDatabaseContext db,
            IMapper mapper,
            ILogger<BackgroundProcess> logger,
            IStringLocalizer<SharedResource> localizer)
        {
            _db = db;
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Starts from the subscription table and projects to the process, keeping rows for this
        /// subscriber whose process has no end time and whose subscription is not yet flagged as
        /// notified. The query is only built here, not run: it executes when the caller enumerates,
        /// so database failures surface there rather than in these catch blocks. Example: a user
        /// with a finished process, an unfinished notified one and an unfinished unnotified one
        /// gets only the last.
        /// </summary>
        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedUnreadBySubscriberAsync(
            string userId, 
            CancellationToken cToken = default
        )
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;
            try
            {
                // The token is checked only here and is not passed to the query, so cancellation
                // after this point is not observed by this method.
                cToken.ThrowIfCancellationRequested();
                result = OperationResult.Success(
                    _db.Set<BackgroundProcessSubscription>().Where(bps =>
                        bps.SubscriberId == userId
                        // here are only unfinished and not yet notified
                        && !bps.IsNotifiedOfCompletion
                        && !bps.BackgroundProcess.DateTimeEnd.HasValue)
                        .Select(x => x.BackgroundProcess)
                );
            }

            #region catch

            catch (OperationCanceledException ex)
            {
                _logger.LogInformation(ex, "An cancel occurred while get unfinished unread background processes");
                // The aborted result carries a null value, so callers must check the status before
                // enumerating.
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get unfinished unread background processes");
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
            }

            #endregion

            return Task.FromResult(result);
        }

        /// <summary>
        /// Same subscription-based query as the unread variant but without the notification filter,
        /// so unfinished processes are returned whether or not the subscriber was already notified.
        /// </summary>
        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedBySubscriberAsync(
            string userId, 
            CancellationToken cToken = default
        )
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;
            try
            {
                cToken.ThrowIfCancellationRequested();
                result = OperationResult.Success(
                    _db.Set<BackgroundProcessSubscription>().Where(bps =>
                            bps.SubscriberId == userId && !bps.BackgroundProcess.DateTimeEnd.HasValue)
                        .Select(x => x.BackgroundProcess)
                );
            }

            #region catch

            catch (OperationCanceledException ex)
            {
                _logger.LogInformation(ex, "An cancel occurred while get unfinished unread background processes");
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get unfinished unread background processes");
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
            }

            #endregion

            return Task.FromResult(result);
        }

        /// <summary>
        /// Returns every process whose end time is null, regardless of subscribers; like the other
        /// query builders, execution is deferred to the caller's enumeration.
        /// </summary>
        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedAsync(CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;
            try
            {
                cToken.ThrowIfCancellationRequested();
                result = OperationResult.Success(
                    _db.Set<BackgroundProcess>().Where(bp => !bp.DateTimeEnd.HasValue)
                );
            }

            #region catch

            catch (OperationCanceledException ex)
            {
                // Here cancellation is not logged, and the exception itself is kept in the aborted
                // result.
                result = new OperationResult<IEnumerable<BackgroundProcess>>(StatusOperation.Aborted, ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get unfinished background processes");
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
            }

            #endregion

            return Task.FromResult(result);
        }

        /// <summary>
        /// Filters processes having at least one subscription for the user; the Include loads each
        /// matching process's full subscription list, not just the user's entry.
        /// </summary>
        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetBySubscriberAsync(
            string userId, 
            CancellationToken cToken = default
        )
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;
            try
            {
                cToken.ThrowIfCancellationRequested();
                result = OperationResult.Success(
                    _db.Set<BackgroundProcess>()
                        .Include(x => x.Subscriptions)
                                .Where(x => x.Subscriptions.Any(x => x.SubscriberId == userId))
                );
            }

            #region catch

            catch (OperationCanceledException ex)
            {
                _logger.LogInformation(ex, "An cancel occurred while get background processes by subscriber");
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get background processes");
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
            }

            #endregion

            return Task.FromResult(result);
        }

        /// <summary>
        /// Unlike the query builders above, ToListAsync runs the query here with the token, so
        /// database errors and cancellation during the fetch are caught by this method. Ids with no
        /// row are simply absent from the list; an empty id sequence yields an empty list.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetByIdsAsync(IEnumerable<int> ids,
            CancellationToken cToken = default)
        {
            try
            {
                var processes = await _db.Set<BackgroundProcess>()
                    .Include(x => x.Subscriptions)
                    .Where(x => ids.Contains(x.Id))
                    .ToListAsync(cToken);
                return OperationResult.Success<IEnumerable<BackgroundProcess>>(processes);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogInformation(ex, "An cancel occurred while get background processes by ids");
                return OperationResult.Abort<IEnumerable<BackgroundProcess>>(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get background processes by ids");
                return OperationResult.Error<IEnumerable<BackgroundProcess>>(ex);
            }
        }

        /// <summary>
        /// Looks up each incoming entity by Id, copies its fields onto the tracked row, and saves
        /// everything in one SaveChangesAsync call at the end. Ids with no matching row are logged
        /// and skipped, so the returned list holds only the rows actually updated.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<BackgroundProcess>>> UpdateRangeAsync(IEnumerable<BackgroundProcess> entities, CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;
            try
            {
                var list = new List<BackgroundProcess>();
                foreach (var entity in entities)
                {
                    // One database round trip per entity; the row comes back tracked, so the field
                    // assignments below are picked up by change tracking.
                    var current = await _db.Set<BackgroundProcess>().FirstOrDefaultAsync(x => x.Id == entity.Id, cToken);
                    if (current is null)
                    {
                        _logger.LogInformation("{LogInfo}", $"backgroundProcess with ID {entity.Id} not found.");
                    }
                    else
                    {
                        current.JobId = entity.JobId;
                        current.DateTimeEnd = entity.DateTimeEnd;
                        current.Parameters = entity.Parameters;
                        current.Type = entity.Type;
                        current.OwnerId = entity.OwnerId;
                        current.DateTimeStart = entity.DateTimeStart;
                        current.DateTimeEnd = entity.DateTimeEnd;

                        // Marks the whole entity as modified, so every mapped column is written,
                        // not just the changed ones.
                        _db.Update(current);

                        list.Add(current);
                    }
                }

                // Example: entities with Ids 1, 2 and 5 where 5 does not exist give one save
                // covering rows 1 and 2, and a result list of those two.
                await _db.SaveChangesAsync(cToken);
                result = OperationResult.Success(list);
            }
            #region catch

            catch (OperationCanceledException ex)
            {
                result = new OperationResult<IEnumerable<BackgroundProcess>>(StatusOperation.Aborted, ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while updating background processes");
                result = OperationResult.Error<List<BackgroundProcess>>(ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// AsNoTracking returns a detached object with artefacts and subscriptions loaded; editing
        /// it and calling SaveChangesAsync on this context will not persist anything. A missing id
        /// gives NotFound with a null value, and cancellation propagates to the caller.
        /// </summary>
        public async Task<OperationResult<BackgroundProcess>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var bp = await _db.BackgroundProcesses.AsNoTracking()
                    .Include(x => x.Artefacts)
                    .Include(bp => bp.Subscriptions)
                    .FirstOrDefaultAsync(bp => bp.Id == id, cToken);

                return bp is null
                    ? OperationResult.NotFound<BackgroundProcess>(
                        new Exception(_localizer["BackgroundProcess.NotFound"]), bp)
                    : OperationResult.Success(bp);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while get background process");
                return OperationResult.Error<BackgroundProcess>(ex);
            }
        }

        /// <summary>
        /// A JobId already used by another process is refused by throwing TiedJobException, which
        /// the general catch turns into an Error result. The existence check is synchronous and
        /// does not use the token. A cancellation during the save also ends as an Error result,
        /// since no separate cancellation catch exists here.
        /// </summary>
        public async Task<OperationResult<BackgroundProcess>> CreateAsync(BackgroundProcess entity, CancellationToken cToken = default)
        {
            try
            {
                if (_db.Set<BackgroundProcess>().Any(bp => bp.JobId == entity.JobId))
                {
                    throw new TiedJobException(_localizer["BackgroundProcess.TiedJob"]);
                }

                // Add starts tracking the new entity so the following save inserts it.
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

        /// <summary>
        /// Loads the tracked row and copies fields onto it; change tracking detects the edits, so
        /// no explicit Update call is needed before saving. The success result carries the caller's
        /// entity object, not the tracked row.
        /// </summary>
        public async Task<OperationResult<BackgroundProcess>> UpdateAsync(int id, BackgroundProcess entity, CancellationToken cToken = default)
        {
            try
            {
                var bp = await _db.BackgroundProcesses.FirstOrDefaultAsync(x => x.Id == id, cToken);
                if (bp is null)
                {
                    // The NotFound result carries the caller's entity with a localized message;
                    // nothing is saved.
                    return OperationResult.NotFound(new Exception(_localizer["BackgroundProcess.NotFound"]), entity);
                }

                bp.JobId = entity.JobId;
                bp.DateTimeEnd = entity.DateTimeEnd;
                bp.Parameters = entity.Parameters;
                bp.Type = entity.Type;
                bp.OwnerId = entity.OwnerId;
                bp.DateTimeStart = entity.DateTimeStart;
                bp.DateTimeEnd = entity.DateTimeEnd;

                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success<BackgroundProcess>(entity);
            }
            #region catch
            
            catch (OperationCanceledException)
            {
                // Rethrown so the caller sees cancellation as an exception rather than a result
                // status.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while updating background process");
                return OperationResult.Error<BackgroundProcess>(ex);
            }
            
            #endregion
        }

        /// <summary>
        /// Loads the row by id, removes it and saves. A missing id returns a NotFound result
        /// without a message, and cancellation propagates as an exception.
        /// </summary>
        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var bp = await _db.BackgroundProcesses.FirstOrDefaultAsync(bp => bp.Id == id, cToken);
                if (bp is null)
                {
                    return OperationResult.NotFound();
                }

                _db.BackgroundProcesses.Remove(bp);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            #region catch
            
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while deleting background process");
                return OperationResult.Error(ex);
            }
            
            #endregion
        }
    }
}
