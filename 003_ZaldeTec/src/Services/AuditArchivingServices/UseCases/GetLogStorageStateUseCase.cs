/*
 * Records a history point for a log storage's current size. It looks up the storage of the
 * requested type, reads the current size for that type, and passes both to the history sizes
 * service. A cancelled lookup is rethrown to the caller. Any other unsuccessful lookup is only
 * logged, and the run ends without writing a history point.
 */
using Microsoft.Extensions.Logging;

using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities.Logs;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases;

public class GetLogStorageStateUseCase : ILogStorageUseCase
{
    private readonly ILogStoragesService _logStoragesService;
    private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
    private readonly ILogger<GetLogStorageStateUseCase> _logger;

    public GetLogStorageStateUseCase(
        ILogStoragesService logStoragesService,
        IHistoryLogStorageSizesService historyLogStorageSizesService,
        ILogger<GetLogStorageStateUseCase> logger
        )
    {
        _logStoragesService = logStoragesService;
        _historyLogStorageSizesService = historyLogStorageSizesService;
        _logger = logger;
    }

    public async Task ExecuteAsync(LogStorageType logStorageType, CancellationToken cToken = default)
    {
        // ищем необходимые таблицы в БД
        var getStorageResult = await _logStoragesService.GetAsync(logStorageType, cToken);

        // Cancellation is rethrown so that a cancelled run surfaces as an exception instead of
        // being logged as an ordinary error.
        if (getStorageResult?.Status == StatusOperation.Aborted
            && getStorageResult.Exception is OperationCanceledException)
        {
            throw getStorageResult.Exception;
        }
        else if (getStorageResult.Status != StatusOperation.Success)
        {
            _logger.LogError(getStorageResult.Exception, "An error occurred while getting log storage by type.");

            // Returning here skips the size read, so a failed lookup writes no history point.
            return;
        }

        var currentHistoryPointLessThanFive = await _logStoragesService.GetCurrentLogStorageSizeAsync(logStorageType);
        // The storage found above is paired with the size just read to form the new history point.
        await _historyLogStorageSizesService.CreateCurrentHistoryPointAsync(getStorageResult.Result as LogStorage, currentHistoryPointLessThanFive, cToken);
    }
}
