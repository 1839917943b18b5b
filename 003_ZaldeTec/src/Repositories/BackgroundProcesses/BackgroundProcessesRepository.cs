/*
 * Reads and writes BackgroundProcess rows and their subscriptions through one shared EF Core
 * context, and wraps each call's outcome in an IOperationResult. The list methods build deferred
 * LINQ queries and return them through Task.FromResult, so nothing is awaited and the SQL runs
 * later, when the caller enumerates. The single-row, create, update and delete methods await EF
 * Core and save at once. Failures are logged and returned as Error, missing rows as NotFound with
 * a localized message, and a cancellation seen before a list query is built as Abort.
 */
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Exceptions.BackgroundProcesses;
using AutoMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.BackgroundProcesses
{
    /// <summary>
    /// One instance serves both the generic repository contract and the background-process queries,
    /// so every call goes through the same context and sees what earlier calls have tracked.
    /// </summary>
    public class BackgroundProcessesRepository : IRepository<BackgroundProcess, BackgroundProcess>, IBackgroundProcessesRepository
    {
        /// <summary>
        /// The IQueryable results of the list methods stay bound to this context, so they have to
        /// be enumerated while it is still alive.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Used only by UpdateAsync, to copy incoming values onto the tracked row.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly ILogger<BackgroundProcess> _logger;
        /// <summary>
        /// Supplies the messages stored under the keys NotFound and TiedJob.
        /// </summary>
        private readonly IStringLocalizer<BackgroundProcess> _localizer;

        /// <summary>
        /// Dependencies are stored as given, without null checks.
        /// </summary>
        public BackgroundProcessesRepository(ZaldeTecDatabaseContext db, IMapper mapper, ILogger<BackgroundProcess> logger, IStringLocalizer<BackgroundProcess> localizer)
        {
            _db = db;
            _mapper = mapper;
            _logger = logger;
            _localizer = localizer;
        }

        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedUnreadBySubscriberAsync(string userId, CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;

            try
            {
                // The token is checked once, before the query is built. Because the query is
                // deferred, a later cancellation is not seen here, and the token is not passed to
                // the query.
                if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);

                // Starts from subscriptions so the user's notification flag can be tested, then
                // projects to the process; a process without DateTimeEnd counts as unfinished.
                // Example: user A subscribed to process 1 (running, not notified) and process 2
                // (finished) gets only process 1.
                result = OperationResult.Success(_db.Set<BackgroundProcessSubscription>().Where(bps => bps.SubscriberId == userId && !bps.IsNotifiedOfCompletion && !bps.BackgroundProcess.DateTimeEnd.HasValue).Select(x => x.BackgroundProcess));
            }
            catch (OperationCanceledException canceledException)
            {
                // Cancellation is logged at information level and returned as Abort, apart from
                // real errors. This catch has to stay before the general one.
                _logger.LogInformation(canceledException, "An cancel occurred while get unfinished unread background processes",
                    Array.Empty<object>());
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get unfinished unread background processes",
                    Array.Empty<object>());
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(e);
            }

            // Nothing was awaited, so the result that is already built is wrapped in a completed
            // task.
            return Task.FromResult(result);
        }

        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedBySubscriberAsync(string userId, CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;

            try
            {
                if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);

                // Same as the unread query but without the notification filter, so a process the
                // user was already notified about still appears while it has no end time.
                result = OperationResult.Success(_db.Set<BackgroundProcessSubscription>().Where(bps => bps.SubscriberId == userId && !bps.BackgroundProcess.DateTimeEnd.HasValue).Select(x => x.BackgroundProcess));
            }
            catch (OperationCanceledException canceledException)
            {
                // The log text matches the unread variant, so log entries alone do not tell the
                // two methods apart.
                _logger.LogInformation(canceledException, "An cancel occurred while get unfinished unread background processes",
                    Array.Empty<object>());
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get unfinished unread background processes",
                    Array.Empty<object>());
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(e);
            }

            return Task.FromResult(result);
        }

        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedAsync(CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;

            try
            {
                if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);

                // Not limited to any subscriber; every process without DateTimeEnd is included.
                result = OperationResult.Success(_db.Set<BackgroundProcess>().Where(bp => !bp.DateTimeEnd.HasValue));
            }
            catch (OperationCanceledException canceledException)
            {
                _logger.LogInformation(canceledException, "An cancel occurred while get unfinished background processes",
                    Array.Empty<object>());
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get unfinished background processes",
                    Array.Empty<object>());
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(e);
            }

            return Task.FromResult(result);
        }

        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetBySubscriberAsync(string userId, CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<BackgroundProcess>> result;

            try
            {
                if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);

                // Any keeps the processes that have at least one subscription by the user, and
                // each of them appears once even if the user has several. Include loads each
                // process's full Subscriptions collection, not only the user's rows.
                result = OperationResult.Success(_db.Set<BackgroundProcess>().Include(x=>x.Subscriptions).Where(x=>x.Subscriptions.Any(x=>x.SubscriberId == userId)));
            }
            catch (OperationCanceledException canceledException)
            {
                _logger.LogInformation(canceledException, "An cancel occurred while get background processes by subscriber",
                    Array.Empty<object>());
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get background processes",
                    Array.Empty<object>());
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(e);
            }

            return Task.FromResult(result);
        }

        public Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetAllAsync(CancellationToken cToken = default)
        {
            // This Abort default is replaced on every path below, by Success or by one of the
            // catches.
            IOperationResult<IEnumerable<BackgroundProcess>> result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();

            try
            {
                if (cToken.IsCancellationRequested) throw new OperationCanceledException(cToken);

                // Returns the whole set without a filter or Include, so related collections are
                // not loaded.
                result = OperationResult.Success<IEnumerable<BackgroundProcess>>(_db.Set<BackgroundProcess>());
            }
            catch (OperationCanceledException canceledException)
            {
                _logger.LogInformation(canceledException, "An cancel occurred while get all background processes",
                    Array.Empty<object>());
                result = OperationResult.Abort<IEnumerable<BackgroundProcess>>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get all background processes",
                    Array.Empty<object>());
                result = OperationResult.Error<IEnumerable<BackgroundProcess>>(e);
            }

            return Task.FromResult(result);
        }

        public async Task<IOperationResult<BackgroundProcess>> GetAsync(int id, CancellationToken cToken = default)
        {
            IOperationResult<BackgroundProcess> result;

            try
            {
                // Runs at once and passes cToken to EF Core, so a cancellation here lands in the
                // general catch and comes back as Error, not Abort. SingleOrDefaultAsync also
                // throws if more than one row matches the id.
                BackgroundProcess? entity = await _db.Set<BackgroundProcess>()
                    .Include(x => x.Artefacts)
                    .Include(bp => bp.Subscriptions)
                    .SingleOrDefaultAsync(x => x.Id == id, cToken);

                // A missing row gives NotFound with the localized message and a null value.
                result = entity == null ? OperationResult.NotFound(new Exception(_localizer["NotFound"].ToString()),entity) : OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while get background process",
                    Array.Empty<object>());
                result = OperationResult.Error<BackgroundProcess>(e);
            }

            return result;
        }

        public async Task<IOperationResult<BackgroundProcess>> CreateAsync(BackgroundProcess entity, CancellationToken cToken = default)
        {
            IOperationResult<BackgroundProcess> result;

            try
            {
                // JobId must be unique among processes, so a duplicate is rejected before anything
                // is added. This Any runs synchronously and does not receive cToken.
                if (_db.Set<BackgroundProcess>().Any(bp=>bp.JobId == entity.JobId))
                {
                    // Thrown inside the try, so the catch below logs it and returns it as an Error
                    // result instead of letting it propagate.
                    throw new TiedJobException(_localizer["TiedJob"].ToString());
                }
                _db.Add(entity);
                // Success is returned only after the save completes; a failed save goes to the
                // catch.
                await _db.SaveChangesAsync(cToken);
                result = OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while creating background process",
                    Array.Empty<object>());
                result = OperationResult.Error<BackgroundProcess>(e);
            }

            return result;
        }

        public async Task<IOperationResult<BackgroundProcess>> UpdateAsync(int id, BackgroundProcess entity, CancellationToken cToken = default)
        {
            IOperationResult<BackgroundProcess> result;

            try
            {
                // Loads the stored row with tracking, so the values mapped onto it below are
                // detected as changes.
                BackgroundProcess? oldEntity = await _db.Set<BackgroundProcess>().FirstOrDefaultAsync(x => x.Id == id, cToken);

                if(oldEntity == null)
                {
                    // Returns at once, with the caller's entity as the value, and leaves the
                    // context untouched.
                    return OperationResult.NotFound(new Exception(_localizer["NotFound"].ToString()), entity);
                }

                // AutoMapper copies the incoming values onto oldEntity in place; the mapping
                // configuration decides which members are copied.
                _mapper.Map(entity, oldEntity);

                // Update receives the caller's instance, not oldEntity, and that same instance is
                // returned on success.
                _db.Update(entity);

                await _db.SaveChangesAsync(cToken);

                result = OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while updating background process",
                    Array.Empty<object>());
                result = OperationResult.Error<BackgroundProcess>(e);
            }

            return result;
        }

        public async Task<IOperationResult<BackgroundProcess>> DeleteAsync(int id, CancellationToken cToken = default)
        {
            IOperationResult<BackgroundProcess>? result;

            try
            {
                // FindAsync checks the entities the context already tracks before it queries the
                // database.
                BackgroundProcess? entity = await _db.Set<BackgroundProcess>().FindAsync(new object[] { id }, cancellationToken: cToken);

                if (entity != null)
                {
                    // The entity overload has its own catch, so errors while removing or saving
                    // come back from it as an Error result; this outer catch only sees lookup
                    // failures.
                    result = await DeleteAsync(entity, cToken);
                }
                else
                {
                    // Here entity is null, so the NotFound result carries no value.
                    result = OperationResult.NotFound(new Exception(_localizer["NotFound"].ToString()), entity);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while deleting background process",
                    Array.Empty<object>());
                result = OperationResult.Error<BackgroundProcess>(e);
            }

            return result;
        }

        public async Task<IOperationResult<BackgroundProcess>> DeleteAsync(BackgroundProcess entity, CancellationToken cToken = default)
        {
            IOperationResult<BackgroundProcess> result;

            try
            {
                // Remove only marks the instance as deleted; the row is deleted when
                // SaveChangesAsync runs.
                _db.Remove(entity);

                await _db.SaveChangesAsync(cToken);

                // The removed instance is returned, so callers still have its values after the row
                // is gone.
                result = OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while deleting background process", Array.Empty<object>());
                result = OperationResult.Error<BackgroundProcess>(e);
            }

            return result;
        }
    }
}
