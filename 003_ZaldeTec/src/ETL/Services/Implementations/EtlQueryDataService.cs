/*
 * Runs an ETL table's query against the right data store and returns its QueryResult.
 * GetQueryResultAsync returns precomputed service-side results directly. Otherwise it resolves the
 * authentication type and picks a handler: the default data warehouse handler and its connection
 * string for File, DWH and API sources, or a source-specific handler built from the source's
 * stored parameters for every other category. Empty queries on warehouse-backed sources are
 * replaced by a temp-table query, tried first with the flag true and then with false.
 * GetResultAsync performs every execution and, on failure, logs the source id, host and database
 * before rethrowing the handler's business exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.ETL.Services.Implementations
{
	/// <inheritdoc />
	public class EtlQueryDataService : IEtlQueryDataService
	{
		/// <summary>
		/// Сервис управления обработчиками источников данных
		/// </summary>
		private readonly IDataHandlersService _dataHandlersService;
		/// <summary>
		/// Поставщик логгирования
		/// </summary>
		private readonly ILogger<EtlQueryDataService> _logger;
		/// <summary>
		/// Сервис логов трассировки.
		/// </summary>
		private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
		/// <summary>
		/// Сервис для определения типа аутентификации при подключении к источнику данных.
		/// </summary>
		private readonly IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> _dataSourceAuthenticationTypeExtractor;
		/// <summary>
		/// Стандартный DbContext
		/// </summary>
		private readonly ZaldeTecDatabaseContext _zaldeTecDatabaseContext;

		/// <summary>
		/// Конструктор с зависимостями.
		/// </summary>
		/// <param name="dataHandlersService">Сервис управления обработчиками источников данных</param>
		/// <param name="logger">Поставщик логгирования</param>
		/// <param name="traceEventsLogger">Сервис логов трассировки.</param>
		/// <param name="dataSourceAuthenticationTypeExtractor">Сервис для определения типа аутентификации при подключении к источнику данных</param>
		/// <param name="zaldeTecDatabaseContext">Стандартный DbContext</param>
		public EtlQueryDataService(
			IDataHandlersService dataHandlersService,
			ILogger<EtlQueryDataService> logger,
			ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
			IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>
				dataSourceAuthenticationTypeExtractor,
			ZaldeTecDatabaseContext zaldeTecDatabaseContext)
		{
			_dataHandlersService = dataHandlersService;
			_logger = logger;
			_traceEventsLogger = traceEventsLogger;
			_dataSourceAuthenticationTypeExtractor = dataSourceAuthenticationTypeExtractor;
			_zaldeTecDatabaseContext = zaldeTecDatabaseContext;
		}

		/// <inheritdoc />
		public async Task<QueryResult> GetQueryResultAsync(EtlTable etlTable, QueryBuilder query,
			int? maxRows = null, CancellationToken cToken = default)
		{
			// The data source is also required, because every path below reads its category, id or
			// parameters.
			ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
			ArgumentNullException.ThrowIfNull(query, nameof(query));
			ArgumentNullException.ThrowIfNull(etlTable.DataSource);

			// The trace scope lives until the method returns, so the service-side and max-rows
			// messages below are written into it.
			using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Preparing getting query result", $"Query: {query}");

			string connectionString;
			AbstractDatabaseHandler databaseHandler;
			// A ServiceDataBuilder already holds its result, so it is returned before the
			// cancellation check, the authentication lookup or any connection.
			if (query is ServiceDataBuilder serviceDataBuilder)
			{
				mScope.Log("Query calculated on service side, no datasource call has been performed");
				return serviceDataBuilder.QueryResult;
			}

			cToken.ThrowIfCancellationRequested();

			if (maxRows.HasValue)
			{
				mScope.Log($"Max rows: {maxRows}");
			}

			var dataSourceTypeAuthenticationDto = new DataSourceExternalServicesOptionsDto(
				etlTable.DataSource,
				ProcessType.Ordinary
			);
			// The authentication type is resolved for an ordinary process; only Kerberos turns on
			// the kerberos flow that is passed to the handler.
			var authenticationType = await _dataSourceAuthenticationTypeExtractor.GetAuthenticationType(
				dataSourceTypeAuthenticationDto,
				cToken
			);
			var kerberosFlow = authenticationType == ExternalServiceAuthenticationType.Kerberos;

			// Only a DataSet flagged IsDirect counts as direct, and the flag is used only when a
			// failure is turned into a business exception.
			var isDirect = etlTable is DataSet { IsDirect: true };

			if (etlTable.DataSource.Category is DataSourceCategory.File or DataSourceCategory.DWH
			    or DataSourceCategory.API)
			{
				// File, DWH and API sources are all read from the default warehouse, whose handler
				// must also be an AbstractDatabaseHandler and, for temp-table lookups, an
				// IDatabaseSource, or the casts throw.
				var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouseHandler();
				connectionString = dataWarehouse.GetDataWarehouseConnectionString();
				databaseHandler = (AbstractDatabaseHandler)dataWarehouse;

				// Inside this branch the category test already holds, so only an empty query text
				// leads to the temp-table query; a non-empty query falls through to the final call
				// with the warehouse connection.
				if (etlTable.DataSource.Category is DataSourceCategory.File or DataSourceCategory.DWH
				    or DataSourceCategory.API &&
				    string.IsNullOrEmpty(query.ToString()))
				{
					// Only warehouse (DWH) sources pass the table id to the temp table lookup; the other
					// categories pass null.
					int? etlTableId = etlTable.DataSource.Category == DataSourceCategory.DWH
						? etlTable.Id
						: null;
					// The first attempt builds the temp-table query with the third argument true.
					// If building or running it throws anything, the exception is dropped and the
					// query is rebuilt with false and run again, and a failure of that second
					// attempt propagates.
					try
					{
						query =
							await ((IDatabaseSource)dataWarehouse).GetTempTableQuery(etlTable.DataSource.Id, etlTableId, true,
								false, cToken);
						return await GetResultAsync(etlTable.DataSource, databaseHandler, connectionString,
							query, maxRows, kerberosFlow, isDirect, cToken);
					}
					catch
					{
					}

					query =
						await ((IDatabaseSource)dataWarehouse).GetTempTableQuery(etlTable.DataSource.Id, etlTableId, false,
							false, cToken);
					return await GetResultAsync(etlTable.DataSource, databaseHandler, connectionString,
						query, maxRows, kerberosFlow, isDirect, cToken);
				}
			}
			else
			{
				// Parameters are loaded untracked only when absent and are stored on the passed
				// entity, so both the connection string here and the error logging in
				// GetResultAsync can read them.
				if (etlTable.DataSource.Parameters == null)
				{
					etlTable.DataSource.Parameters = await this._zaldeTecDatabaseContext.DataSourceParameters.AsNoTracking()
						.Where(dsp => dsp.DataSourceId == etlTable.DataSource.Id)
						.ToListAsync(cToken);
				}

				databaseHandler = _dataHandlersService.GetDatabaseHandler(etlTable, true);
				connectionString = databaseHandler.GetConnectionStringFromParameters(etlTable.DataSource.Parameters!);
			}

			// Reached by non-warehouse sources and by warehouse sources whose query is not empty.
			return await GetResultAsync(etlTable.DataSource, databaseHandler, connectionString, query, maxRows, kerberosFlow, isDirect, cToken);
		}

		/// <summary>
		/// Runs the query in ETL mode through the chosen handler; every failure is logged with
		/// diagnostic context and rethrown as the handler's business exception.
		/// </summary>
		private async Task<QueryResult> GetResultAsync(DataSource dataSource, AbstractDatabaseHandler databaseHandler,
			string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow, bool isDirect, CancellationToken cToken = default)
		{
			try
			{
				return await databaseHandler.GetQueryResult(
					connectionString,
					query,
					maxRows,
					etl: true,
					kerberosFlow: kerberosFlow,
					cToken: cToken
				);
			}
			catch (Exception e)
			{
				string? dataSourceExceptionDatabase = null;
				string? dataSourceExceptionHost = null;
				int? dataSourceId = null;

				// Gathering the context has its own try, so a failure while reading parameters is
				// logged separately and never replaces the original exception; the id is set first
				// so it is still logged after such a failure.
				try
				{
					dataSourceId = dataSource.Id;
					var parameters =
						databaseHandler.PrepareDataSourceFieldParameters(dataSource.Parameters, false);
					dataSourceExceptionDatabase = parameters.TryGetValue("Database", out var database)
						? database
						: null;
					// The host is looked up under the handler's own server parameter name; a
					// missing key leaves it null.
					parameters.TryGetValue(databaseHandler.ServerParamName, out dataSourceExceptionHost);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, ex.Message);
				}

				//Логгирование исключения.
				_logger.LogError(
					e,
					"Data source ID: {DataSourceId}, host: {ConnectionStringParameter}, database: {Database}, query string: {Query}",
					dataSourceId,
					dataSourceExceptionHost,
					dataSourceExceptionDatabase,
					query
				);

				// The handler builds the thrown exception from the original error and the isDirect
				// flag.
				throw databaseHandler.GetBusinessException(e, isDirect);
			}
		}
	}
}
