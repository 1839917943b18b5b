using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Logs;
using ZaldeTec.Exceptions.Concrete.LogStorages;
using ZaldeTec.LogStorages;
using ZaldeTec.LogStorages.Measurers;
using ZaldeTec.Services.ArchiveLogsStrategies;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZaldeTec.Services;

/// <summary>
/// Describes logic for working with log storages.
/// </summary>
public sealed class LogStoragesService : ILogStoragesService
{
    private readonly ZaldeTecDatabaseContext _db;

    private readonly ISettingsService _settingsService;

    private readonly IEnumerable<ILogStorageMeasurer> _logStorageSizeMeasurers;

    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly ILogger<LogStoragesService> _logger;

    private readonly IAuditService _auditService;

    private readonly FoldersSettings _folderSettings;

    /// <summary>
    /// Constructor of <see cref="LogStoragesService"/>.
    /// </summary>
    /// <param name="db">Database context.</param>
    /// <param name="settingsService">Settings service.</param>
    /// <param name="logStorageSizeMeasurers">The collection of measurers for calculating the log storage size.</param>
    /// <param name="localizer">A <see cref="StringLocalizer"/> implements <see cref="IStringLocalizer{SharedResource}"/></param>
    /// <param name="logger">Logger.</param>
    /// <param name="folderSettings">Folder settings.</param>
    /// <param name="auditService">Audit service.</param>
    public LogStoragesService(ZaldeTecDatabaseContext db,
        ISettingsService settingsService, IEnumerable<ILogStorageMeasurer> logStorageSizeMeasurers,
        IStringLocalizer<SharedResource> localizer, ILogger<LogStoragesService> logger,
        IAuditService auditService, IOptions<FoldersSettings> folderSettings)
    {
        _db = db;
        _settingsService = settingsService;
        _logStorageSizeMeasurers = logStorageSizeMeasurers;
        _localizer = localizer;
        _logger = logger;
        _auditService = auditService;
        // The options value is read once here and is not refreshed during the service's lifetime.
        _folderSettings = folderSettings.Value;
    }

    /// <summary>
    /// Get log storage by the storage log type.
    /// </summary>
    /// <param name="storageLogType">Type of the log storage.</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns>
    /// The result of the operation: <br/>
    /// <see cref="OperationResult{TData}.Success"/>. <br/>
    /// The <see cref="LogStorage"/> was got successfully;<br/>
    /// <see cref="OperationResult{TData}.StatusOperation"/> equal <see cref="ZaldeTec.Core.Operations.StatusOperation.Aborted"/>. <br/>
    /// The operation was canceled because of the parameter <paramref name="cToken"/>;<br/>
    /// <see cref="OperationResult{TData}.StatusOperation"/> equal <see cref="ZaldeTec.Core.Operations.StatusOperation.NotFound"/>. <br/>
    /// The log storage was not found;<br/>
    /// <see cref="OperationResult{TData}.StatusOperation"/> equal <see cref="ZaldeTec.Core.Operations.StatusOperation.Exception"/>. <br/>
    /// An error occurred when receiving the log storage.
    /// </returns>
    public async Task<IOperationResult<ILogStorage>> GetAsync(LogStorageType storageLogType, CancellationToken cToken = default)
    {
        try
        {
            // Only the first matching row is returned.
            var logStorage = await _db.LogStorages.FirstOrDefaultAsync(x => x.Type == storageLogType, cToken);

            return logStorage != null ? OperationResult.Success<ILogStorage>(logStorage) : OperationResult.NotFound<ILogStorage>();
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is reported as a Canceled status instead of being thrown.
            return new OperationResult<ILogStorage>(StatusOperation.Aborted, ex);
        }
        catch (Exception ex)
        {
            // Any other exception is wrapped in an Error result, so this method does not throw.
            return OperationResult.Error<LogStorage>(ex);
        }
    }

    /// <summary>
    /// Get log storage current size.
    /// </summary>
    /// <param name="storageLogType">Type of the log storage.</param>
    /// <returns>Returns the current size of the log storage (bytes).</returns>
    public Task<long> GetCurrentLogStorageSizeAsync(LogStorageType storageLogType)
    {
        // Types other than Tables and CefFile throw LogStorageTypeUndefinedException before any
        // measuring.
        var logSizeMeasurer = GetLogStorageSizeMeasurer(storageLogType);

        return logSizeMeasurer.GetCurrentLogStorageSizeAsync();
    }

    /// <summary>
    /// Check if the log storage is coming to an overflow.
    /// </summary>
    /// <param name="storageLogType">Type of the log storage.</param>
    /// <returns>True - if it is coming, false - otherwise.</returns>
    public async Task<bool> IsComingLogOverflowAsync(LogStorageType storageLogType)
    {
        // Settings are read on every call, so threshold changes apply without a restart.
        var securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();

        var maxStorageLogSize = GetMaxSize(storageLogType);
        var currentStorageLogSizeInBytes = await GetCurrentLogStorageSizeAsync(storageLogType);
        // This converts bytes to megabytes to match GetMaxSize, for example 52428800 bytes / 1024
        // / 1024 = 50.0.
        var currentStorageLogSize = currentStorageLogSizeInBytes / 1024.0 / 1024.0;

        // A maximum of zero or less turns the warning off. The threshold is a percentage applied
        // in integer arithmetic, so the fraction is dropped: max 15 MB at 90% gives 1350 / 100 =
        // 13 MB.
        return maxStorageLogSize > 0 && currentStorageLogSize >= (maxStorageLogSize * securityAuditSettings.AlertThreshold.GetValue<int>() / 100);
    }

    /// <summary>
    /// Gets log storage maximum size.
    /// </summary>
    /// <param name="storageLogType">Type of the log storage.</param>
    /// <returns>Returns the maximum size in megabytes.</returns>
    public int GetMaxSize(LogStorageType storageLogType)
    {
        var securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();

        // Only Database and CefFile have a configured limit in megabytes. Any other type throws.
        var maxSize = storageLogType switch
        {
            LogStorageType.Tables => securityAuditSettings.MaxTableSize.GetValue<int>(),
            LogStorageType.CefFile => securityAuditSettings.MaxFileCefSize.GetValue<int>(),
            _ => throw new LogStorageTypeUndefinedException(_localizer["LogStorage.LogStorageTypeUndefined"])
        };

        return maxSize;
    }

    /// <summary>
    /// Archiving security logs at the specified storage.
    /// </summary>
    /// <param name="logStorageType">Type of the log storage.</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    public async Task ArchiveSecurityLogsAsync(LogStorageType logStorageType, CancellationToken cToken = default)
    {
        IArchiveLogStrategy archiveLogStrategy = null;
        var archiveFolder = _folderSettings.SecurityAuditRecords;

        var securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();

        switch (logStorageType)
        {
            case LogStorageType.Tables:
                archiveLogStrategy = new ArchiveTablesStrategy(_db, _localizer, _logger, _auditService);
                break;
            case LogStorageType.CefFile:
                archiveLogStrategy = new ArchiveFilesStrategy();
                break;
            default:
                _logger.LogError(new ArgumentOutOfRangeException(nameof(logStorageType), logStorageType, null), _localizer["LogStorage.ErrorWhileArchivingCef"]);
                break;
        }

        // Cancellation is checked once before archiving starts and throws to the caller instead of
        // being logged.
        cToken.ThrowIfCancellationRequested();
        LogsArchivedResultModel archivedResultModel = null;

        try
        {
            // Retrieve the log retention period
            var logsLifetimeInDays = securityAuditSettings.SecurityLogsLifetime.GetValue<int>();

            // Check if logs lifetime is valid
            if (logsLifetimeInDays <= 0)
            {
                // This is caught below, so a non-positive lifetime is only logged as an error and
                // nothing is archived.
                throw new ArgumentException(nameof(logsLifetimeInDays));
            }

            // Archiving records by lifetime
            archivedResultModel = await archiveLogStrategy.ArchiveLogsAsync(archiveFolder, logsLifetimeInDays, cToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to the caller. Every other failure is logged and swallowed.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, _localizer["LogStorage.ErrorWhileArchivingCef"]);
        }

        // This runs even after a failure and reports 0 when no result was produced.
        _logger.LogInformation(_localizer["LogStorage.ArchivedRecordsInSecurityRules"], archivedResultModel?.RecordsCount ?? 0);
    }

    private ILogStorageMeasurer GetLogStorageSizeMeasurer(LogStorageType storageLogType)
    {
        // This takes the first injected measurer of the matching concrete type, so registration
        // order decides which one is used if several are registered. Other types throw.
        var measurer = storageLogType switch
        {
            LogStorageType.Tables => _logStorageSizeMeasurers.FirstOrDefault(m => m is LogStorageTablesMeasurer),
            LogStorageType.CefFile => _logStorageSizeMeasurers.FirstOrDefault(m => m is LogStorageCefFileMeasurer),
            _ => throw new LogStorageTypeUndefinedException(_localizer["LogStorageTypeUndefined"])
        };

        return measurer;
    }
}
