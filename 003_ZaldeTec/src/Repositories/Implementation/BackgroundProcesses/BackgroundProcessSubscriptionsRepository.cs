/*
 * Reads and updates background-process subscription rows through the EF Core context. The two
 * query methods return deferred IQueryable results wrapped in operation results, so the database
 * is hit only when the caller enumerates them. A cancelled token before the query is built gives
 * an abort result, and any other exception gives an error result. Marking as notified runs one
 * set-based update in the database, while UpdateAsync loads one tracked row, copies fields onto it
 * and saves.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

namespace ZaldeTec.Repositories.Implementation.BackgroundProcesses
{
	public class BackgroundProcessSubscriptionsRepository: IBackgroundProcessSubscriptionsRepository,
		IUpdateRepository<BackgroundProcessSubscription, int, OperationResult<BackgroundProcessSubscription>>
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

		public Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetFinishedUnreadAsync(string userId, CancellationToken cToken = default)
		{
			IOperationResult<IQueryable<BackgroundProcessSubscription>> result;

			try
			{
				// The token is checked only here, while the query is built; because execution is
				// deferred, later enumeration does not observe it.
				if (cToken.IsCancellationRequested)
					throw new OperationCanceledException(cToken);
			
				// Include brings the BackgroundProcess navigation along, and a non-null
				// DateTimeEnd counts as finished. For example, an unnotified row whose process has
				// DateTimeEnd set matches, but the same row with DateTimeEnd null does not.
				result = OperationResult.Success(_db.Set<BackgroundProcessSubscription>()
												.Include(bps => bps.BackgroundProcess)
												.Where(bps => bps.SubscriberId == userId && !bps.IsNotifiedOfCompletion && bps.BackgroundProcess.DateTimeEnd != null));
			}
			catch (OperationCanceledException e)
			{
				_logger.LogInformation(e, $"An cancel occurred while get background process subscriptions");
				// The abort result carries a null query, so callers must check the status before
				// using the payload.
				result = OperationResult.Abort<IQueryable<BackgroundProcessSubscription>>(null);
			}
			catch (Exception e)
			{
				_logger.LogError(e, $"An error occurred while get background processes subscriptions");
				result = OperationResult.Error<IQueryable<BackgroundProcessSubscription>>(e);
			}

			return Task.FromResult(result);
		}

		public Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetBySubscriberAsync(string userId, CancellationToken cToken = default)
		{
			IOperationResult<IQueryable<BackgroundProcessSubscription>> result;
			try
			{
				cToken.ThrowIfCancellationRequested();
				// Deferred like GetFinishedUnreadAsync: the caller adds its filters before it runs.
				result = OperationResult.Success(_db.Set<BackgroundProcessSubscription>()
												.Include(bps => bps.BackgroundProcess)
												.Where(bps => bps.SubscriberId == userId));
			}
			catch (OperationCanceledException e)
			{
				_logger.LogInformation(e, $"An cancel occurred while get background process subscriptions");
				result = OperationResult.Abort<IQueryable<BackgroundProcessSubscription>>(null);
			}
			catch (Exception e)
			{
				_logger.LogError(e, $"An error occurred while get background processes subscriptions");
				result = OperationResult.Error<IQueryable<BackgroundProcessSubscription>>(e);
			}

			return Task.FromResult(result);
		}

		public async Task<IOperationResult> UpdateByIdsByNotifiedAsync(IEnumerable<int> backgroundProcessIds, string userId,
			CancellationToken cToken = default)
		{
			try
			{
				// ExecuteUpdateAsync sends a single UPDATE without loading entities, so entities
				// already tracked by _db keep their old flag. The ids filter on
				// BackgroundProcessId, not on the subscription Id: ids {4, 7} for user "u" flag
				// u's subscriptions to processes 4 and 7. An empty list updates nothing and still
				// returns success.
				await _db.BackgroundProcessSubscriptions
					.Where(x => x.SubscriberId == userId && backgroundProcessIds.Contains(x.BackgroundProcessId))
					.ExecuteUpdateAsync(s => s.SetProperty(x => x.IsNotifiedOfCompletion, true), cToken);
				return OperationResult.Success();
			}
			catch (Exception e)
			{
				_logger.LogError(e, $"An error occurred while marking background process subscriptions as notified");
				return OperationResult.Error(e);
			}
		}

		public async Task<OperationResult<BackgroundProcessSubscription>> UpdateAsync(int id,
																					  BackgroundProcessSubscription entity,
																					  CancellationToken cToken = default)
		{
			try
			{
				// Here id is the subscription's own key, and the row is tracked so
				// SaveChangesAsync can write the edits.
				var updateEntity = await _db.BackgroundProcessSubscriptions.FirstOrDefaultAsync(x => x.Id == id, cToken);

				if (updateEntity == null)
				{
					return (OperationResult<BackgroundProcessSubscription>)OperationResult.NotFound();
				}

				// Only these three fields are copied; Id and any other properties of the passed
				// entity are ignored.
				updateEntity.BackgroundProcessId = entity.BackgroundProcessId;
				updateEntity.SubscriberId = entity.SubscriberId;
				updateEntity.IsNotifiedOfCompletion = entity.IsNotifiedOfCompletion;

				await _db.SaveChangesAsync(cToken);

				return OperationResult.Success(updateEntity);
			}
			catch (Exception e)
			{
				return (OperationResult<BackgroundProcessSubscription>)OperationResult.Error(e);
			}

		}
	}
}
