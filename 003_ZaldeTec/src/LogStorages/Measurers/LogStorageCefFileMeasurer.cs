/*
 * Reports the total bytes of .cef files directly inside the configured security-audit records
 * folder, as a completed task. A missing folder or any error yields 0, and errors are logged.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.LogStorage;

namespace ZaldeTec.LogStorages.Measurers;

public class LogStorageCefFileMeasurer : ILogStorageMeasurer
{
	private readonly ILogger<LogStorageCefFileMeasurer> _logger;
	private readonly FoldersSettings _folderSettings;

	/// <summary>
	/// Leaves both fields unset; only the injected constructor prepares the instance for measuring.
	/// </summary>
	public LogStorageCefFileMeasurer() {

	}

	public LogStorageCefFileMeasurer(ILogger<LogStorageCefFileMeasurer> logger, IOptions<FoldersSettings> folderSettings)
	{
		_logger = logger;
		_folderSettings = folderSettings.Value;
	}

	public virtual Task<long> GetCurrentLogStorageSizeAsync()
	{
		long result = 0;

		try
		{
			var rootDirectory = _folderSettings.SecurityAuditRecords;
			if (Directory.Exists(rootDirectory))
			{
				var rootDirectoryInfo = new DirectoryInfo(rootDirectory);
				// Only the top directory is searched, since no SearchOption is given.
				result = rootDirectoryInfo.EnumerateFiles("*.cef")
					.Sum(file => file.Length);
			}
		}
		catch (Exception e)
		{
			_logger.LogError(e, "An error occured while getting cef-files size");
		}

		// The work runs synchronously; the result is wrapped only to fit the asynchronous
		// interface method.
		return Task.FromResult(result);
	}
}
