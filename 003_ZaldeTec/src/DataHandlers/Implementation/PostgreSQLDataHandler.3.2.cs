/*
 * Copies a data source's rows into a Postgres warehouse table, keeping per-step transfer log
 * entries along the way. Spreadsheet sources are handed to LoadFolderDataIntoTempTableAsync. For
 * other sources, column metadata is resolved first: from the file package when the file name is a
 * mask, from the first API window, or from the ETL handler's query result. A temp table is then
 * rebuilt and filled window by window through InsertRowsAsync, and it replaces the warehouse table
 * by drop-and-rename, all inside one transaction. Log entries are only queued on DatabaseContext
 * and are saved once at the end, which is reached only when no exception escapes.
 */
using Npgsql;
using NpgsqlTypes;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Interfaces;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Models;
using ZaldeTec.Models.Abstract;
using ZaldeTec.Models.DataSource;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.SerializationTypes;
using System.Data;

namespace ZaldeTec.DataHandlers.Implementation;

/// <inheritdoc/>
/// <a href="https://www.postgresql.org/">Postgres</a>
public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
{
	/// <inheritdoc/>
	public async Task LoadDataIntoTempTableAsync(DataSource dataSource, EtlTable etlTable, Guid transferId,
		CancellationToken cToken, bool startFromCrone = false, string? userId = null, bool needTransfersLogs = true)
	{
		// Cron runs always log under the fixed name "ZALDETEC". User runs use userId, so an empty
		// userId fails the check below only when logging is requested.
		var userName = startFromCrone ? "ZALDETEC" : userId;
		var whoDownload = startFromCrone ? "cron" : "user";

		string transferIdTrimmed = transferId.ToString();

		DataTransferLogFactory? factoryDataTransferLog = null;

		if (needTransfersLogs)
		{
			if (string.IsNullOrEmpty(userName))
			{
				throw new ArgumentNullException(nameof(userId));
			}

			ArgumentNullException.ThrowIfNull(etlTable);
			factoryDataTransferLog = new(etlTable, transferIdTrimmed, userName);
		}

		try
		{
			// Spreadsheet sources take none of the temp-table steps below; only the final
			// SaveChangesAsync still runs for them.
			if (dataSource.DataSourceType == DataSourceType.SpreadSheets)
			{
				await LoadFolderDataIntoTempTableAsync(etlTable, cToken);
			}
			else
			{
				if (needTransfersLogs)
				{
					var createDataTransferLog = factoryDataTransferLog!.Create(
						startFromCrone
						? ActionTypeDataTransfer.StartedDownloadInCronByDataSource
						: ActionTypeDataTransfer.StartedRefreshDataTransfer,
					$"Started uploading to Postgres temp table by {whoDownload}");
					DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
				}

				string connectionString = GetDataWarehouseConnectionString();

				await CheckExistDataBaseAndHandleByStrategyAsync(connectionString!, cToken);

				var isDataSourseMask = false;
				// A file_name containing '*' or '#' marks a multi-file mask. First throws if the
				// parameters have no file_name entry.
				if (dataSource.Category == DataSourceCategory.File)
					isDataSourseMask = dataSource.Parameters.First(f => f.Name == "file_name")
					.Value!.Contains('*') ||
					dataSource.Parameters.First(f => f.Name == "file_name")
					.Value!.Contains('#');

				Dictionary<string, QueryFieldData>? queryFieldDict = null;
				List<QueryFieldData>? queryFieldList = null;
				QueryData? queryResult = null;
				LoadWindowSizeSettings loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

				int loadWindowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
				if (isDataSourseMask)
				{
					IFileDataSource fileDataSource = (IFileDataSource)DataHandlersService.GetFileDataSourceHandler(dataSource);
					int filesCount = 0;
					// For masks, the keyed field dictionary is kept so that GetPackageQueryData
					// can later fit each file's columns onto one shared layout.
					queryFieldDict = await fileDataSource.GetPackageQueryFieldData(dataSource.Parameters);
					queryFieldList = queryFieldDict.Values.ToList();

					filesCount = fileDataSource.GetFilesInfoInPath(dataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value).Count();
					if (needTransfersLogs)
					{
						var createDataTransferLog = factoryDataTransferLog!.Create(
							ActionTypeDataTransfer.DownloadFromFile,
				$"Uploading to Postgres temp table by mask. Files Count : {filesCount} ");
						DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
					}
				}
				else
				{
					if (needTransfersLogs)
					{
						var createDataTransferLog = factoryDataTransferLog!.Create(
							ActionTypeDataTransfer.DownloadFromFile,
							"Uploading to Postgres temp table from file");
						DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
					}

					if (dataSource.DataSourceType == DataSourceType.SpudyAPI)
					{
						// This first window at offset 0 is left in queryResult. The API loop below
						// fetches only when queryResult is null, so its first pass reuses this
						// result instead of requesting it again.
						queryResult = await DataHandlersService.GetRestAPIDataSourceHandler(dataSource.DataSourceType).ExtractDataBulk(dataSource, 0, loadWindowSize);
					}
					else
					{
						// For file sources this result supplies only the column metadata. The rows
						// are read again later in windows.
						var queryResultFromDataSource = await DataHandlersService.GetEtlDatasourceHandler(
							dataSource).GetDataSourceQueryResult(dataSource, cToken: cToken);
						queryResult = queryResultFromDataSource.QueryData;
					}

					if (queryResult != null)
					{
						queryFieldList = queryResult.FieldData;
					}
				}

				//Check before start transaction
				await CheckExistDataBaseAndHandleByStrategyAsync(connectionString!, cToken);

				// A one-hour command timeout (3600 seconds) covers the long DDL and batch inserts
				// that follow.
				NpgsqlConnectionStringBuilder builder =
						new(connectionString)
						{
							CommandTimeout = 3600
						};

				connectionString = builder.ConnectionString;
				string nameTable = QuoteIdentifier(
					DwhTableNameHelper.GetTempTableName(dataSource.Id));
				await using NpgsqlConnection connection = new(connectionString);
				try
				{
					await connection.OpenAsync(cToken);
					if (needTransfersLogs)
					{
						var createDataTransferLog = factoryDataTransferLog!.Create(
								ActionTypeDataTransfer.ConnectionToPostgresSuccess,
								"Connection to Postgres." +
								$" Connection string : {new NpgsqlConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");
						DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
					}

					// Every drop, create, insert and rename below shares this transaction. If
					// anything throws before commit, the transaction is disposed uncommitted and
					// the previous warehouse table is left as it was.
					await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cToken);

					string schemaName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);

					await CheckExistSchemaAndHandleByStrategyAsync(connection, transaction, schemaName, cToken);

					// Quoting happens only after the existence check, which receives the raw
					// schema name.
					schemaName = QuoteIdentifier(schemaName);

					// Dropping first makes sure the new column layout from queryFieldList replaces
					// any leftover temp table. The following CREATE then always creates it.
					string sqlDeleteTable = $"DROP TABLE IF EXISTS {schemaName}.{nameTable}";

					await using (NpgsqlCommand cmd = new(sqlDeleteTable, connection, transaction))
					{
						await cmd.ExecuteNonQueryAsync(cToken);
					}

					List<string> columnDescriptions = GetTableColumnDescriptions(queryFieldList!);
					string sqlCreateTable = $"CREATE TABLE IF NOT EXISTS {schemaName}.{nameTable} ({string.Join(", ", columnDescriptions)})";

					await using (NpgsqlCommand cmd = new(sqlCreateTable, connection, transaction))
					{
						await cmd.ExecuteNonQueryAsync(cToken);
					}

					string queryStartInsert = $"INSERT INTO {schemaName}.{nameTable} VALUES ";

					int count = 0;

					// A single null slot keeps one loop pass for a single file. Only the File
					// branch uses this array, and it overwrites slot 0 there.
					string[] filesPath = new string[] { null };

					if (dataSource.Category == DataSourceCategory.File)
					{
						var fileDataSource = DataHandlersService.GetFileDataSourceHandler(
			dataSource);

						if (isDataSourseMask)
						{
							// The mask expands to the keys of the file-info dictionary, giving one
							// entry per matched file.
							filesPath = fileDataSource.GetFilesInfoInPath(dataSource.Parameters.First(f => f.Name == "file_name").Value)
								.Keys.ToArray();
						}
						else
						{
							filesPath[0] = fileDataSource.GetFilePath(dataSource.Parameters);
						}
					}

					if (needTransfersLogs)
					{
						var createDataTransferLog = factoryDataTransferLog!.Create(
								ActionTypeDataTransfer.StartedInsertInPostgresDWH,
								"Started uploading to Postgres. " +
				$" Connection string : {new NpgsqlConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");
						DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
					}

					if (dataSource.Category == DataSourceCategory.File)
					{
						// Stays true only for the first window of the first file across the whole
						// mask.
						bool isFirstFileTransfer = true;
						foreach (string filePath in filesPath)
						{
							List<string>? nameColumns = null;
							int portionIterator = 0;
							var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(
								dataSource);

							if (isDataSourseMask)
							{
								nameColumns = await fileDataSourceHandler.GetNameColumnFromFile(dataSource.Parameters, filePath);
							}
							bool isFirstFilePortionTransfer = true;
							bool isFileHasRecords = true;
							while (true)
							{
								// Windows start at multiples of loadWindowSize. With a size of
								// 1000, they start at 0, 1000, 2000 and so on.
								int recordsFrom = portionIterator * loadWindowSize;
								queryResult = await fileDataSourceHandler.ExtractDataBulk(
					dataSource.Parameters, recordsFrom, loadWindowSize, filePath);

								if (isDataSourseMask)
								{
									queryResult = fileDataSourceHandler.GetPackageQueryData(queryResult, queryFieldDict, nameColumns, filePath, isFirstFileTransfer, isFirstFilePortionTransfer);
								}
								// Count is taken before zero-byte cleanup, so the paging decision
								// rests on the extracted row count.
								count = queryResult.QueryResult.Count;
								isFirstFileTransfer = false;
								queryResult = GetDeletedZeroByteQueryData(queryResult);
								if (count > 0)
								{
									// Cleared once any window of this file returns rows. If it is
									// still true when paging stops, the file produced nothing and
									// FileHasNoRecordsException aborts the transaction.
									isFileHasRecords = false;
									await InsertRowsAsync(queryStartInsert, queryResult.QueryResult.Values, connection, transaction, cToken);
								}
								portionIterator++;
								// The first window of a file continues at loadWindowSize - 1 rows,
								// later windows only when full. With a size of 1000, a first
								// window of 999 rows or a later one of 1000 fetches again;
								// anything shorter ends the file.
								if (count >= (isFirstFilePortionTransfer ? loadWindowSize - 1 : loadWindowSize))
								{
									isFirstFilePortionTransfer = false;
									continue;
								}
								if (isFileHasRecords)
									throw new FileHasNoRecordsException();
								break;
							}
						}

					}
					else if (dataSource.Category == DataSourceCategory.API)
					{
						int recordsFrom = 0;
						while (true)
						{
							// Here recordsFrom counts pages, so page 2 with a size of 500 starts
							// at offset 1000.
							int offset = recordsFrom * loadWindowSize;
							IRestAPIDataSource restAPIDataSourceHandler = DataHandlersService.GetRestAPIDataSourceHandler(dataSource.DataSourceType);
							if (queryResult is null)
							{
								queryResult = await restAPIDataSourceHandler.ExtractDataBulk(dataSource, offset, loadWindowSize);
							}
							count = queryResult.QueryResult.Count;
							queryResult = GetDeletedZeroByteQueryData(queryResult);
							if (count > 0)
							{
								await InsertRowsAsync(queryStartInsert, queryResult.QueryResult.Values, connection, transaction, cToken);
							}
							recordsFrom++;
							// Reset so that every later page is fetched from the API.
							queryResult = null;
							// Any page that is not exactly full ends the loop, including an empty
							// one. With a size of 500 and 1200 rows, pages of 500, 500 and 200 are
							// loaded.
							if (count != loadWindowSize)
							{
								break;
							}
						}
					}
					// The old warehouse table is dropped and the temp table renamed into its
					// place. Both happen in the same transaction, so the switch takes effect only
					// at commit.
					string dwhTableName = QuoteIdentifier(DwhTableNameHelper.GetDwhTableName(dataSource.Id));

					string sqlAlterDropDwhTable = $"DROP TABLE IF EXISTS {schemaName}.{dwhTableName}";

					await using (NpgsqlCommand cmd = new(sqlAlterDropDwhTable, connection, transaction))
					{
						await cmd.ExecuteNonQueryAsync(cToken);
					}

					string sqlAlterTable = $"ALTER TABLE {schemaName}.{nameTable} RENAME TO {dwhTableName}";

					await using (NpgsqlCommand cmd = new(sqlAlterTable, connection, transaction))
					{
						await cmd.ExecuteNonQueryAsync(cToken);
					}

					await transaction.CommitAsync(cToken);
				}
				finally
				{
					await connection.CloseAsync();
				}

				// The success entry is queued only after commit and close have completed.
				if (needTransfersLogs)
				{
					var createDataTransferLog = factoryDataTransferLog!.Create(
							ActionTypeDataTransfer.UploadingEndedToPostgresDWHSuccess,
							"Uploading ended success to Postgres. " +
				$"Connection string : {new NpgsqlConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");
					DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
				}
			}
		}
		catch (Exception e)
		{
			if (needTransfersLogs)
			{
				// factoryDataTransferLog is non-null exactly when needTransfersLogs is true, since
				// it is built under that condition.
				var createDataTransferLog = factoryDataTransferLog!.Create(
						ActionTypeDataTransfer.UploadingEndedToPostgresDWHError,
						$"Uploading ended with error to Postgres. Error {e}");
				DatabaseContext.DataTransferLogs.Add(createDataTransferLog);
			}
			throw;
		}
		// Persists all queued log entries in one save. Because the catch rethrows, a failed run
		// never reaches this line.
		await DatabaseContext.SaveChangesAsync(cToken);
	}

	/// <summary>
	/// Builds one NpgsqlBatch with one INSERT per row, each numbering its own parameters from $1. A
	/// three-value row yields "INSERT INTO ... VALUES ($1, $2, $3)". Strings are sent with type
	/// Unknown, which leaves conversion to the server based on the target column's type. Null
	/// values become DBNull. An empty row set sends nothing to the server.
	/// </summary>
	private static async Task InsertRowsAsync(string queryStartInsert, IEnumerable<IEnumerable<object?>> rows,
		NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken cToken)
	{
		await using NpgsqlBatch batch = new(connection, transaction);
		foreach (IEnumerable<object?> row in rows)
		{
			NpgsqlBatchCommand command = new();
			List<string> placeholders = new();
			foreach (object? value in row)
			{
				command.Parameters.Add(value is string
					? new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = value }
					: new NpgsqlParameter { Value = value ?? DBNull.Value });
				placeholders.Add($"${command.Parameters.Count}");
			}
			command.CommandText = $"{queryStartInsert}({string.Join(", ", placeholders)})";
			batch.BatchCommands.Add(command);
		}
		if (batch.BatchCommands.Count > 0)
		{
			await batch.ExecuteNonQueryAsync(cToken);
		}
	}

}
