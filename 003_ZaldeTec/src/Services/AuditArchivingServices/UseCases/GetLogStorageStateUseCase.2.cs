/*
 * Records a size history point for one log storage. It loads the storage entity for the type,
 * reads that storage's current size and passes both to the history service.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.Logs;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;
using Exception = System.Exception;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases;

public class GetLogStorageStateUseCase : ILogStorageUseCase
{
    private readonly ILogStoragesService _logStoragesService;
    private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
    private readonly ILogger<GetLogStorageStateUseCase> _logger;

    public GetLogStorageStateUseCase(
        ILogStoragesService logStoragesService,
        IHistoryLogStorageSizesService historyLogStorageSizesService,
        ILogger<GetLogStorageStateUseCase> logger)
    {
        _logStoragesService = logStoragesService;
        _historyLogStorageSizesService = historyLogStorageSizesService;
        _logger = logger;
    }

    public async Task ExecuteAsync(LogStorageType logStorageType)
    {
        var result = await _logStoragesService.GetAsync(logStorageType);

        // If loading fails, the error is logged and no history point is created for this type. The
        // method still returns normally, so the orchestrator carries on with the next use case.
        if (result.Status != StatusOperation.Success)
        {
            _logger.LogError(result.Exception, "An error occured while getting log storage by type.");
            return;
        }
        
        // Метод для получения текущего размера хранилища
        var currentStorageSize = _logStoragesService.GetCurrentLogStorageSize(logStorageType);
        
        // The result is cast with as, so a result that is not a LogStorage reaches the history
        // service as null.
        await _historyLogStorageSizesService.CreateCurrentHistoryPointAsync(result.Result as LogStorage, currentStorageSize, default);
    }
}
