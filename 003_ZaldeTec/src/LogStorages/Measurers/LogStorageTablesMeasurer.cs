/*
 * Sums the PostgreSQL total relation size, which counts table, indexes and TOAST data, of one
 * public-schema table per LogStorageTableType member, querying tables one after another.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.LogStorages.Measurers;

public class LogStorageTablesMeasurer : ILogStorageMeasurer
{
	private readonly ZaldeTecDatabaseContext _dbContext;
	private readonly ILogger<LogStorageTablesMeasurer> _logger;

	public LogStorageTablesMeasurer() {

	}

	public LogStorageTablesMeasurer(ZaldeTecDatabaseContext dbContext, ILogger<LogStorageTablesMeasurer> logger)
	{
		_dbContext = dbContext;
		_logger = logger;
	}

	public virtual async Task<long> GetCurrentLogStorageSizeAsync()
	{
		long result = 0;

		// Each enum name must equal a table name exactly, case included, because the name is
		// quoted.
		foreach (var tableName in Enum.GetNames(typeof(LogStorageTableType)))
		{
			result += await GetTableSizeAsync(tableName);
		}

		return result;
	}

	private async Task<long> GetTableSizeAsync(string nameTable)
	{
		long result = 0;

		try
		{
			var qualifiedTableName = $"public.\"{nameTable}\"";
			// The interpolated name becomes a query parameter, and the text is cast to regclass by
			// the server; EF Core needs the column alias Value for scalar results.
			result = await _dbContext.Database.SqlQuery<long>($"select pg_total_relation_size({qualifiedTableName}::regclass) as \"Value\"")
										 .SingleOrDefaultAsync();
		}
		catch (Exception e)
		{
			// A failing table, such as one that does not exist, adds 0 while the other tables
			// still count.
			_logger.LogError(e, "An error occured while getting table size");
		}

		return result;
	}
}
