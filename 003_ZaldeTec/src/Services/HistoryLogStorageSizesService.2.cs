/*
 * Predicts when log storage of one type will exceed a size limit, and records storage-size history
 * points that the prediction reads. The prediction loads all points for the type, walks back from
 * the newest point while sizes keep growing, and extrapolates a straight line through the two ends
 * of that run. Recording helpers log failures instead of throwing them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.LogStorages;
using ZaldeTec.Models.Logs;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Реализация <see cref="IHistoryLogStorageSizesService"/>
    /// </summary>
    public sealed class HistoryLogStorageSizesService(
        ZaldeTecDatabaseContext db,
        ILogger<HistoryLogStorageSizesService> logger,
        IStringLocalizer<LogStorage> localizer)
        : IHistoryLogStorageSizesService
    {
        private readonly ZaldeTecDatabaseContext _db = db;
        private readonly ILogger<HistoryLogStorageSizesService> _logger = logger;
        private readonly IStringLocalizer<LogStorage> _localizer = localizer;

        public async Task<IOperationResult<DateTime>> GetPredictedOverflowStorageLogTimeAsync(LogStorageType storageLogType, long maxStorageSizeMb)
        {
            try
            {
                // The limit is converted to bytes, e.g. 2 MB becomes 2 * 1024 * 1024 = 2,097,152.
                var maxStorageSize = maxStorageSizeMb * 1024 * 1024;

                var items = await _db.HistoryLogStorageSizes
                    .Include(x => x.LogStorage)
                    .Where(x => (int)x.LogStorage!.Type == (int)storageLogType)
                    .OrderBy(x => x.RecordingDate)
                    .ThenBy(x => x.Size)
                    .ToListAsync();

                // A line needs at least two points, so zero or one point is reported as an error
                // rather than thrown.
                if (items == null || items.Count <= 1)
                {
                    return OperationResult.Error<DateTime>(new DataSampleTooSmallException(_localizer["DataSampleTooSmall"]));
                }

                // Вычисляем точку для которой мы будем строить аппроксимацию тренда
                var maxDateItem = items.MaxBy(x => x.RecordingDate)!;
                // Находим ближайшую точку максимально отстоящую от выбранной на нужнов количество байт
                var minDateItem = GetMinimalItemRange(items, maxDateItem);
                
                var dayRange = maxDateItem.RecordingDate.Subtract(minDateItem.RecordingDate);

                // Runs with no size growth are rejected here; equal sizes would otherwise make the
                // slope's divisor zero in ExtrapolateLinearly.
                if (minDateItem.Size >= maxDateItem.Size || minDateItem.RecordingDate > maxDateItem.RecordingDate)
                {
                    return OperationResult.Error<DateTime>(new DataSampleNotSuitException(_localizer["DataSampleNotSuit"]));
                }

                // Sizes act as x and days since minDateItem as y, so the result is days until the
                // limit. E.g. 100 MB growing to 200 MB over 10 days with a 500 MB limit gives 10 /
                // 100 * 400 = 40 days.
                var result = ExtrapolateLinearly(maxStorageSize, minDateItem.Size, maxDateItem.Size, 0, dayRange.TotalDays);

                return OperationResult.Success(minDateItem.RecordingDate.AddDays(result));
            }
            catch (Exception e)
            {
                return OperationResult.Error<DateTime>(e);
            }
        }

        public async Task CreateAsync(HistoryLogStorageSize entity, CancellationToken cancellationToken = default)
        {
            try
            {
                await _db.AddAsync(entity, cancellationToken);
                await _db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception e)
            {
                // The error is only logged, so callers cannot tell that the point was not saved.
                _logger.LogError(e, _localizer["ErrorCreatingHistoryItemLog"]);
            }
        }

        public async Task CreateCurrentHistoryPointAsync(LogStorage logStorage, long logStorageSize, CancellationToken cancellationToken = default)
        {
            try
            {
                var entity = new HistoryLogStorageSize
                {
                    LogStorage = logStorage,
                    LogStorageId = logStorage.Id,
                    RecordingDate = DateTime.UtcNow,
                    Size = logStorageSize
                };

                // CreateAsync catches its own save errors, so the outer catch only sees failures
                // while building the entity.
                await CreateAsync(entity, cancellationToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, _localizer["ErrorSaveCurrentPoint"]);
            }
        }

        private double ExtrapolateLinearly(double x, double x1, double x2, double y1, double y2)
        {
            return y1 + (y2 - y1) / (x2 - x1) * (x - x1);
        }

        /// <summary>
        /// Recursively walks from the given point to earlier points while each earlier size is not
        /// larger, returning the oldest point of that non-decreasing run.
        /// </summary>
        private HistoryLogStorageSize GetMinimalItemRange(List<HistoryLogStorageSize> items, HistoryLogStorageSize item)
        {
            // This removes entries from the caller's list, so the next MaxBy finds the point
            // before item.
            items.Remove(item);
            var prevItem = items.MaxBy(i => i.RecordingDate);
            if (prevItem != null && prevItem.Size <= item.Size)
            {
                return GetMinimalItemRange(items, prevItem);
            }
            return item;
        }
    }
}
