/*
 * Data access for background process subscriptions over the EF Core context, where each public
 * method catches every exception and returns an IOperationResult instead. The two list methods
 * only build queries and hand them back through Task.FromResult, so nothing runs until the caller
 * enumerates them, and the context must still be alive then. Create, update and delete save at
 * once with SaveChangesAsync. Lookups by id turn a missing row into NotFound with a localized
 * message. Cancellation becomes Abort in the list methods, but Error everywhere else.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.BackgroundProcesses;

/// <summary>
/// Each method owns its own error handling, so callers branch on the result kind rather than on
/// exceptions.
/// </summary>
public class BackgroundProcessSubscriptionsRepository : IRepository<BackgroundProcessSubscription, BackgroundProcessSubscription>, IBackgroundProcessSubscriptionsRepository
{
  private readonly ZaldeTecDatabaseContext _db;
  /// <summary>
  /// Used only by UpdateAsync, to copy incoming values onto the tracked row.
  /// </summary>
  private readonly IMapper _mapper;
  private readonly ILogger<BackgroundProcessSubscription> _logger;
  /// <summary>
  /// Supplies the localized SubscriptionNotFound text for every NotFound result.
  /// </summary>
  private readonly IStringLocalizer<BackgroundProcess> _localizer;

  public BackgroundProcessSubscriptionsRepository(ZaldeTecDatabaseContext db, IMapper mapper, ILogger<BackgroundProcessSubscription> logger, IStringLocalizer<BackgroundProcess> localizer)
  {
    _db = db;
    _mapper = mapper;
    _logger = logger;
    _localizer = localizer;
  }

  /// <summary>
  /// Finds subscriptions of one user that were not yet notified and whose background process has an
  /// end time, meaning it has finished.
  /// </summary>
  public Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetFinishedUnreadAsync(string userId, CancellationToken cToken = default)
  {
    IOperationResult<IQueryable<BackgroundProcessSubscription>> operationResult;
    try
    {
      // The token is checked only here, before the query is built; enumerating the returned query
      // later does not observe it.
      if (cToken.IsCancellationRequested)
      {
        throw new OperationCanceledException(cToken);
      }
      
      // The query is returned unexecuted. Include makes each result carry its BackgroundProcess,
      // and the filter on DateTimeEnd reads that navigation too. A user with no matching rows gets
      // a Success holding an empty query, not NotFound.
      operationResult = OperationResult.Success
      (
        _db.Set<BackgroundProcessSubscription>().Include(bps => bps.BackgroundProcess)
          .Where(bps => bps.SubscriberId == userId && bps.IsNotifiedOfCompletion is false && bps.BackgroundProcess.DateTimeEnd != null)
      );
    }
    catch (OperationCanceledException exception)
    {
      _logger.LogInformation(exception, "An cancel occurred while get background process subscriptions");
      operationResult = OperationResult.Abort<IQueryable<BackgroundProcessSubscription>>()!;
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while get background processes subscriptions");
      operationResult = OperationResult.Error<IQueryable<BackgroundProcessSubscription>>(exception);
    }

    return Task.FromResult(operationResult);
  }
  
  /// <summary>
  /// Returns the whole set as a deferred query typed as IEnumerable, so it is read from the
  /// database only when enumerated.
  /// </summary>
  public Task<IOperationResult<IEnumerable<BackgroundProcessSubscription>>> GetAllAsync(CancellationToken cToken = default)
  {
    IOperationResult<IEnumerable<BackgroundProcessSubscription>> operationResult;
    try
    {
      if (cToken.IsCancellationRequested)
      {
        throw new OperationCanceledException(cToken);
      }

      operationResult = OperationResult.Success(_db.Set<BackgroundProcessSubscription>());
    }
    catch (OperationCanceledException exception)
    {
      _logger.LogInformation(exception, "An cancel occurred while get all background process subscriptions");
      operationResult = OperationResult.Abort<IQueryable<BackgroundProcessSubscription>>()!;
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while get all background process subscriptions");
      operationResult = OperationResult.Error<IEnumerable<BackgroundProcessSubscription>>(exception);
    }
    
    return Task.FromResult(operationResult);
  }

  /// <summary>
  /// FindAsync looks at entities the context already tracks before querying the database.
  /// </summary>
  public async Task<IOperationResult<BackgroundProcessSubscription>> GetAsync(int id, CancellationToken cToken = default)
  {
    IOperationResult<BackgroundProcessSubscription> operationResult;
    try
    {
      var backgroundProcessSubscription = await _db.Set<BackgroundProcessSubscription>().FindAsync(new object?[] { id }, cToken);
      // A missing id yields NotFound whose value is null.
      operationResult = backgroundProcessSubscription is not null
        ? OperationResult.Success(backgroundProcessSubscription)
        : OperationResult.NotFound<BackgroundProcessSubscription>(new Exception(_localizer["SubscriptionNotFound"].ToString()), backgroundProcessSubscription);
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while get background process subscription");
      operationResult = OperationResult.Error<BackgroundProcessSubscription>(exception);
    }
    
    return operationResult;
  }

  /// <summary>
  /// The entity is added and saved in one step, so on Success it is persisted and tracked by this
  /// context.
  /// </summary>
  public async Task<IOperationResult<BackgroundProcessSubscription>> CreateAsync(BackgroundProcessSubscription entity, CancellationToken cToken = default)
  {
    IOperationResult<BackgroundProcessSubscription> operationResult;
    try
    {
      _db.Add(entity);
      await _db.SaveChangesAsync(cToken);
      operationResult = OperationResult.Success(entity);
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while creating background process subscription");
      operationResult = OperationResult.Error<BackgroundProcessSubscription>(exception);
    }
    
    return operationResult;
  }

  /// <summary>
  /// A missing id gives NotFound carrying the caller's entity, and nothing is written.
  /// </summary>
  public async Task<IOperationResult<BackgroundProcessSubscription>> UpdateAsync(int id, BackgroundProcessSubscription entity, CancellationToken cToken = default)
  {
    IOperationResult<BackgroundProcessSubscription> operationResult;
    try
    {
      // The existing row is loaded tracked so the mapper can copy the incoming values onto it.
      var backgroundProcessSubscription = await _db.Set<BackgroundProcessSubscription>().FirstOrDefaultAsync(x => x.Id == id, cToken);
      if (backgroundProcessSubscription is null)
      {
        operationResult = OperationResult.NotFound<BackgroundProcessSubscription>(new Exception(_localizer["SubscriptionNotFound"].ToString()), entity);
      }
      else
      {
        // Map writes entity into the loaded instance and returns it, and Update then marks that
        // instance's properties as modified before saving.
        _db.Update(_mapper.Map(entity, backgroundProcessSubscription));
        await _db.SaveChangesAsync(cToken);
        // The result holds the caller's entity, not the tracked instance that was saved.
        operationResult = OperationResult.Success(entity);
      }
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while updating background process subscription");
      operationResult = OperationResult.Error<BackgroundProcessSubscription>(exception);
    }
    
    return operationResult;
  }

  public async Task<IOperationResult<BackgroundProcessSubscription>> DeleteAsync(int id, CancellationToken cToken = default)
  {
    IOperationResult<BackgroundProcessSubscription> operationResult;
    try
    {
      // When the row is found, the entity overload does the removal and reports its own errors.
      // This catch only sees failures from the lookup itself.
      var backgroundProcessSubscription = await _db.Set<BackgroundProcessSubscription>().FindAsync(new object?[] { id }, cToken);
      operationResult = backgroundProcessSubscription is not null
        ? await DeleteAsync(backgroundProcessSubscription, cToken)
        : OperationResult.NotFound<BackgroundProcessSubscription>(new Exception(_localizer["SubscriptionNotFound"].ToString()), backgroundProcessSubscription);
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while deleting background process subscription");
      operationResult = OperationResult.Error<BackgroundProcessSubscription>(exception);
    }
    
    return operationResult;
  }

  /// <summary>
  /// The entity is removed and saved. If it is not tracked, Remove attaches it first, so its key
  /// must match an existing row for the save to succeed.
  /// </summary>
  public async Task<IOperationResult<BackgroundProcessSubscription>> DeleteAsync(BackgroundProcessSubscription entity, CancellationToken cToken = default)
  {
    IOperationResult<BackgroundProcessSubscription> operationResult;
    try
    {
      _db.Remove(entity);
      await _db.SaveChangesAsync(cToken);
      operationResult = OperationResult.Success(entity);
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "An error occurred while deleting background process subscription");
      operationResult = OperationResult.Error<BackgroundProcessSubscription>(exception);
    }
    
    return operationResult;
  }
}
