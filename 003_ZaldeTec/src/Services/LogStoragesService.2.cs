/*
 * Answers size and lookup questions about security log storage, for either a table or a CEF file
 * target, and archives old security logs. The storage type selects both the size limit from the
 * security logs settings group and the measurer taken from the injected collection, and any other
 * type throws. IsComingLogOverflowAsync combines the two: it divides the measured size by 1024
 * twice and compares the result, as megabytes, with a configured percentage of the maximum.
 * ArchiveSecurityLogs picks an archiving strategy by type and passes it the configured folder and
 * lifetime, logging failures instead of throwing them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.LogStorages;
using ZaldeTec.Models.Logs;
using ZaldeTec.Services.ArchiveLogsStrategies;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.LogStorages.Measurers;

namespace ZaldeTec.Services;

public sealed class LogStoragesService : ILogStoragesService
{
	private readonly ZaldeTecDatabaseContext _db;
	private readonly ISettingsService _settingsService;
	private readonly IEnumerable<ILogStorageMeasurer> _logStorageSizeMeasurers;
	private readonly IStringLocalizer<ZaldeTec.Models.Logs.LogStorage> _localizer;
	private readonly ILogger<LogStoragesService> _logger;
	private readonly IAuditService _auditService;
	private readonly FoldersSettings _folderSettings;

	public LogStoragesService(ZaldeTecDatabaseContext db, ISettingsService settingsService, IEnumerable<ILogStorageMeasurer> logStorageSizeMeasurers, IStringLocalizer<ZaldeTec.Models.Logs.LogStorage> localizer, ILogger<LogStoragesService> logger, IAuditService auditService, IOptions<FoldersSettings> folderSettings)
	{
		_db = db;
		_settingsService = settingsService;
		_logStorageSizeMeasurers = logStorageSizeMeasurers;
		_localizer = localizer;
		_logger = logger;
		_auditService = auditService;
		_folderSettings = folderSettings.Value;
	}

	public async Task<IOperationResult<ILogStorage>> GetAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default(CancellationToken))
	{
		try
		{
			// The enum values are compared as integers. FirstOrDefaultAsync yields null when no
			// row of that type exists, and that null becomes a NotFound result.
			ILogStorage val = (ILogStorage)(object)(await _db.LogStorages.FirstOrDefaultAsync((ZaldeTec.Models.Logs.LogStorage x) => (int)x.Type == (int)storageLogType, cancellationToken));
			if (val == null)
			{
				return OperationResult.NotFound<ILogStorage>(val);
			}
			return OperationResult.Success<ILogStorage>(val);
		}
		catch (Exception exception)
		{
			// Any exception from the query is returned as an error result instead of being thrown;
			// the error is built for the model type and then cast to the interface result.
			return (IOperationResult<ILogStorage>)(object)OperationResult.Error<ZaldeTec.Models.Logs.LogStorage>(exception);
		}
	}

	public long GetCurrentLogStorageSize(LogStorageType storageLogType)
	{
		// A type other than table or file throws from the lookup before any measuring happens.
		return GetLogStorageSizeMeasurer(storageLogType).GetCurentLogStorageSize();
	}

	public async Task<bool> IsComingLogOverflowAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default(CancellationToken))
	{
		SecuritylogsSettings securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();
		int maxSize = await GetMaxSizeAsync(storageLogType);
		double logSizeInMB = GetCurrentLogStorageSize(storageLogType);
		// Two divisions by 1024 turn the measured value into megabytes, e.g. 52,428,800 becomes
		// 50.
		logSizeInMB = logSizeInMB / 1024 / 1024;
		// A maximum of zero or less turns the alert off. The threshold is a percentage applied
		// with integer math: a max of 100 and a threshold of 80 gives 100*80/100 = 80, so 80 MB or
		// more returns true; the division truncates, so a max of 10 and a threshold of 85 gives 8.
		return maxSize > 0 && logSizeInMB >= maxSize * securityAuditSettings.AlertThreshold.GetValue<int>() / 100;
	}

	public async Task<int> GetMaxSizeAsync(LogStorageType storageLogType, CancellationToken cancellationToken = default(CancellationToken))
	{
		SecuritylogsSettings securityLogsSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();
		int result;
		switch (storageLogType)
		{
		case LogStorageType.StorageLogTypeTable:
			result = securityLogsSettings.MaxTableSize.GetValue<int>();
			break;
		case LogStorageType.StorageLogTypeFile:
			result = securityLogsSettings.MaxFileCefSize.GetValue<int>();
			break;
		default:
			throw new LogStorageTypeUndefinedException(_localizer["LogStorageTypeUndefined"]);
		}
		return result;
	}

	public async Task ArchiveSecurityLogs(LogStorageType logStorageType)
	{
		IArchiveLogStrategy strategy = null;
		string folderInfo = _folderSettings.SecurityAuditRecords;
		SecuritylogsSettings securityLogsSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();
		switch (logStorageType)
		{
		case LogStorageType.StorageLogTypeTable:
			strategy = new ArchiveTablesStrategy(_db, _localizer, _logger, _auditService);
			break;
		case LogStorageType.StorageLogTypeFile:
			strategy = new ArchiveFilesStrategy();
			break;
		default:
			// For an undefined type only this error is logged and the strategy stays null, so the
			// archive call below throws, and that exception is caught and logged too.
			_logger.LogError(new ArgumentOutOfRangeException("logStorageType", logStorageType, null), _localizer["ErrorWhileArchivingCef"]);
			break;
		}
		ZaldeTec.LogStorages.LogsArchivedResultModel logsArchivedResultModel = null;
		try
		{
			int logLifeTime = securityLogsSettings.SecurityLogsLifetime.GetValue<int>();
			// A lifetime of zero or less is rejected before any strategy runs; the catch below
			// logs it, and the method then reports zero archived records.
			if (logLifeTime <= 0)
			{
				throw new ArgumentException("logsLifetimeInDays");
			}
			logsArchivedResultModel = await strategy.ArchiveLogsAsync(folderInfo, logLifeTime);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, _localizer["ErrorWhileArchivingCef"]);
		}
		// Runs after both success and failure; when there is no result, the count logged is 0.
		_logger.LogInformation(_localizer["ArchivedRecordsInSecurityRules"], logsArchivedResultModel?.RecordsCount ?? 0);
	}

	private ILogStorageMeasurer GetLogStorageSizeMeasurer(LogStorageType storageLogType)
	{
		ILogStorageMeasurer result;
		switch (storageLogType)
		{
		case LogStorageType.StorageLogTypeTable:
			// Selects by concrete measurer class; FirstOrDefault gives null if no such measurer
			// was injected.
			result = _logStorageSizeMeasurers.FirstOrDefault((ILogStorageMeasurer m) => m is LogStorageTablesMeasurer);
			break;
		case LogStorageType.StorageLogTypeFile:
			result = _logStorageSizeMeasurers.FirstOrDefault((ILogStorageMeasurer m) => m is LogStorageCefFileMeasurer);
			break;
		default:
			throw new LogStorageTypeUndefinedException(_localizer["LogStorageTypeUndefined"]);
		}
		return result;
	}
}
