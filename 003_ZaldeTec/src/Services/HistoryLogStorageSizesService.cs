/*
 * Predicts when log storage of a given type will reach a size limit, using stored size-history
 * points, and records new history points. Prediction loads all points for the type, newest first.
 * GetExtrapolationPoints picks the newest point and the oldest point of the latest stretch in
 * which size did not shrink. It then extrapolates a straight line through those two points.
 * Failures come back as operation results rather than exceptions. The create methods log and
 * swallow errors other than cancellation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Logs;
using ZaldeTec.Exceptions.Concrete.LogStorages;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed class HistoryLogStorageSizesService : IHistoryLogStorageSizesService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<HistoryLogStorageSizesService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public HistoryLogStorageSizesService(ZaldeTecDatabaseContext db, ILogger<HistoryLogStorageSizesService> logger,
        IStringLocalizer<SharedResource> localizer)
    {
        _db = db;
        _logger = logger;
        _localizer = localizer;
    }

    public async Task<IOperationResult<DateTime>> GetPredictedOverflowStorageLogTimeAsync(LogStorageType storageLogType,
        long maxStorageSizeMb, CancellationToken cToken = default)
    {
        try
        {
            // The limit is turned into bytes, so it is compared with Size as if Size were in
            // bytes.
            var maxSize = maxStorageSizeMb * 1024 * 1024;
            var orderedItems = await _db.HistoryLogStorageSizes
                .Include(x => x.LogStorage)
                .Where(x => x.LogStorage.Type == storageLogType)
                .OrderByDescending(x => x.RecordingDate)
                .ToListAsync(cToken);
            // Two points are the least a line can be drawn through.
            if (orderedItems is null || orderedItems.Count <= 1)
            {
                return OperationResult.Error<DateTime>(new DataSampleTooSmallException(_localizer["LogStorage.DataSampleTooSmall"]));
            }

            var (pointMinimal, pointMax) = GetExtrapolationPoints(orderedItems);
            var firstRecordingTime = pointMax.RecordingDate;
            
            // Despite its name, this is the time between the two chosen points, not the time left
            // until overflow.
            var timeToOverflow = firstRecordingTime.Subtract(pointMinimal.RecordingDate);
            // Equal sizes give a flat or undefined line, so the sample is rejected. For example,
            // when the second-newest point is already larger than the newest, both chosen points
            // are the newest item.
            if (pointMinimal.Size >= pointMax.Size || pointMinimal.RecordingDate > pointMax.RecordingDate)
            {
                return OperationResult.Error<DateTime>(new DataSampleNotSuitException(_localizer["LogStorage.DataSampleNotSuit"]));
            }

            // Example: 30 MB at day 0 and 50 MB ten days later, with a limit of 100 MB, gives 0 +
            // 10/20 × 70 = 35 days after the older point.
            var overflowDays = ExtrapolateLinearly(maxSize, pointMinimal.Size, pointMax.Size, 0, timeToOverflow.TotalDays);
            return OperationResult.Success(pointMinimal.RecordingDate.AddDays(overflowDays));
        }
        catch (OperationCanceledException e)
        {
            return new OperationResult<DateTime>(StatusOperation.Aborted, e);
        }
        catch (Exception e)
        {
            return OperationResult.Error<DateTime>(e);
        }
    }

    public async Task CreateAsync(HistoryLogStorageSize entity, CancellationToken cToken = default)
    {
        try
        {
            await _db.AddAsync(entity, cToken);
            await _db.SaveChangesAsync(cToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // The error is logged and not rethrown, so callers cannot tell a failed save from a
            // successful one.
            _logger.LogError(e, _localizer["LogStorage.ErrorCreatingHistoryItemLog"]);
        }
    }
    
    public async Task CreateCurrentHistoryPointAsync(LogStorage logStorage, long logStorageSize, CancellationToken cToken = default)
    {
        try
        {
            var newItem = new HistoryLogStorageSize
            {
                LogStorage = logStorage,
                LogStorageId = logStorage.Id,
                RecordingDate = DateTime.UtcNow,
                Size = logStorageSize
            };
            await CreateAsync(newItem, cToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, _localizer["LogStorage.ErrorSaveCurrentPoint"]);
        }
    }

    /// <summary>
    /// Returns the y value at x on the line through (x1, y1) and (x2, y2). x2 equal to x1 divides
    /// by zero; the caller rejects equal sizes before calling.
    /// </summary>
    private double ExtrapolateLinearly(double x, double x1, double x2, double y1, double y2)
    {
        return y1 + (y2 - y1) / (x2 - x1) * (x - x1);
    }

    /// <summary>
    /// Removes item from the caller's list and moves to the latest remaining point while that point
    /// is no larger. It returns the earliest point of that run, so the list passed in is shortened.
    /// </summary>
    private HistoryLogStorageSize GetMinimalItemRange(List<HistoryLogStorageSize> items, HistoryLogStorageSize item)
    {
        items.Remove(item);
        var minimalDate = items.MaxBy(i => i.RecordingDate);
        return minimalDate != null && minimalDate.Size <= item.Size 
            ? GetMinimalItemRange(items, minimalDate) 
            : item;
    }

    /// <summary>
    /// Expects items newest first. The maximum point is always the newest item.
    /// </summary>
    private static (HistoryLogStorageSize MinimumPoint, HistoryLogStorageSize MaximumPoint) GetExtrapolationPoints(IReadOnlyList<HistoryLogStorageSize> orderedItems)
    {
        var minimumPoint = orderedItems[0];
        var maximumPoint = orderedItems[0];
        for (var i = 1; i < orderedItems.Count; i++)
        {
            var itemSize = orderedItems[i].Size;
            var currentPoint = orderedItems[i];
            
            // Walking back in time, the first older point that is larger than the current minimum
            // ends the run, for example a size drop after a cleanup. Sizes 50, 40, 30, 60 (newest
            // first) stop at 30.
            if (itemSize > minimumPoint.Size)
            {
                break;
            }
            
            minimumPoint = currentPoint;
        }

        return (minimumPoint, maximumPoint);
    }
}
