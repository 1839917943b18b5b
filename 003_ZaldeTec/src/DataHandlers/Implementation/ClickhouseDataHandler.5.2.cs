/*
 * Builds ClickHouse SQL for box-plot statistics and for outliers ("emissions"). It also bulk-loads
 * streamed rows into a dataset table, checks whether a dataset table exists and has rows, and
 * widens stored column types so a new loading query fits. Box queries wrap the quartile query from
 * ConstructBoxInnerQuery in an outer query that clamps the whisker ends. Emissions queries read
 * the dashboard item relation against a relation named BoxQuery and keep only values outside its
 * Min..Max. ChangeFieldsToStorableTypesAsync reads the stored schema through
 * GetEtlTableSchemaOrDefaultAsync before querying the source, then sends a single ALTER TABLE.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.DataHandlers.Types;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation.ETL;
using ZaldeTec.DataHandlers.Types.Helpers.ClickHouse;
using ZaldeTec.DataHandlers.Types.Types;
using ZaldeTec.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using DataSet = ZaldeTec.Models.DataSet;

namespace ZaldeTec.DataHandlers.Implementation
{
	public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
	{
		/// <summary>
		/// Median, Q1 and Q3 pass through unchanged. Min takes the larger of Q0IQR and Q0, and Max
		/// takes the smaller of Q4IQR and Q4, so a whisker never reaches past the real data
		/// extreme. For example, Q0=2 and Q0IQR=-5 give Min=2, while Q4=100 and Q4IQR=40 give
		/// Max=40. The unqualified field names resolve against the inner query's columns, which are
		/// aliased BoxInnerQuery below.
		/// </summary>
		private QueryBuilder ConstructBoxMainQuery(IReadOnlyQuery innerQuery)
		{
			var b = new QueryBuilder(this);
			b.AddSelectElement(ExpressionBuilder.Field("Median"));
			b.AddSelectElement(ExpressionBuilder.Field("Q1"));
			b.AddSelectElement(ExpressionBuilder.Field("Q3"));
			b.AddSelectElement("IF(\"BoxInnerQuery\".\"Q0IQR\" > \"BoxInnerQuery\".\"Q0\", \"BoxInnerQuery\".\"Q0IQR\", \"BoxInnerQuery\".\"Q0\")", ExpressionBuilder.Field("Min"));
			b.AddSelectElement("IF(\"BoxInnerQuery\".\"Q4IQR\" > \"BoxInnerQuery\".\"Q4\", \"BoxInnerQuery\".\"Q4\", \"BoxInnerQuery\".\"Q4IQR\")", ExpressionBuilder.Field("Max"));

			b.FromPart = $"{CommandsBuilder.From} ({innerQuery.StringRepresentation}) {CommandsBuilder.As} {ExpressionBuilder.Field("BoxInnerQuery")}";

			return b;
		}

		#region Inherited methods

		/// <summary>
		/// Without a dimension the whole measure forms one box, so the outer query returns a single
		/// row.
		/// </summary>
		public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dashboardItemQueryAlias, double mustache)
		{
			QueryBuilder boxInnerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);

			return ConstructBoxMainQuery(boxInnerQuery);
		}
		/// <summary>
		/// The dimension column is added to the inner query and grouped on there, so the quartiles
		/// are computed per dimension value. The outer query then passes that column through,
		/// giving one box row per group.
		/// </summary>
		public override QueryBuilder ConstructBoxQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias, double mustache)
		{
			dimensionAlias = ExpressionBuilder.Field(dimensionAlias);

			QueryBuilder boxInnerQuery = ConstructBoxInnerQuery(measure, dashboardItemQueryAlias, mustache);
			// When the measure is a date, the dimension is qualified with ConvertedQuery instead
			// of the dashboard item alias.
			dashboardItemQueryAlias = measure.IsDate() ? "ConvertedQuery" : dashboardItemQueryAlias;

			boxInnerQuery.AddSelectElement($"{ExpressionBuilder.Field(dashboardItemQueryAlias)}.{dimensionAlias}", dimensionAlias);
			boxInnerQuery.GroupByPart = "GROUP BY " + dimensionAlias;

			QueryBuilder boxQuery = ConstructBoxMainQuery(boxInnerQuery);
			boxQuery.AddSelectElement(dimensionAlias);

			return boxQuery;
		}
		/// <summary>
		/// For each dimension value, the measure values that fall outside that group's whiskers are
		/// gathered into the Emissions array. The subdimension values of the same filtered rows are
		/// gathered into Names_Emissions.
		/// </summary>
		public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string subDimensionAlias, string dashboardItemQueryAlias)
		{
			var measureQueryAlias = ExpressionBuilder.Field(measure.Title);

			dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
			subDimensionAlias = ExpressionBuilder.Field(subDimensionAlias);
			dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

			QueryBuilder b = new QueryBuilder(this);
			b.AddSelectElement(dashboardItemQueryAlias + "." + dimensionAlias, dimensionAlias);
			b.AddSelectElement("groupArray(" + measureQueryAlias + ")", ExpressionBuilder.Field("Emissions"));
			b.AddSelectElement("groupArray(" + subDimensionAlias + ")", ExpressionBuilder.Field("Names_Emissions"));

			// The join on the dimension column makes each row compare against the Min and Max of
			// its own group in BoxQuery.
			b.FromPart = $"FROM {dashboardItemQueryAlias} {CommandsBuilder.Join} {ExpressionBuilder.Field("BoxQuery")} {CommandsBuilder.On} {ExpressionBuilder.Field("BoxQuery")}.{dimensionAlias} = {dashboardItemQueryAlias}.{dimensionAlias}";

			// Date measures are turned into Unix timestamps so they compare as numbers against Min
			// and Max.
			string measureQueryAliasDataTyped = measure.IsDate() ? $"toUnixTimestamp({dashboardItemQueryAlias + "." + measureQueryAlias})" : dashboardItemQueryAlias + "." + measureQueryAlias;
			// NOT BETWEEN excludes both bounds. With Min=2 and Max=40, the values 1 and 41 count
			// as emissions but 2 and 40 do not.
			b.WherePart = $"{CommandsBuilder.Where} {measureQueryAliasDataTyped} {CommandsBuilder.NotBetween} {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Min")} {CommandsBuilder.And} {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Max")}";

			b.GroupByPart = "GROUP BY " + dimensionAlias;

			return b;
		}
		/// <summary>
		/// Without a subdimension the query produces one row in total. The dimension values of the
		/// outlying rows serve as the names, and BoxQuery is cross joined because it holds a single
		/// box.
		/// </summary>
		public override QueryBuilder ConstructEmissionsQuery(DataConfigItemProperties measure, string dimensionAlias, string dashboardItemQueryAlias)
		{
			var measureQueryAlias = ExpressionBuilder.Field(measure.Title);

			dimensionAlias = ExpressionBuilder.Field(dimensionAlias);
			dashboardItemQueryAlias = ExpressionBuilder.Field(dashboardItemQueryAlias);

			QueryBuilder b = new QueryBuilder(this);
			b.AddSelectElement("groupArray(" + measureQueryAlias + ")", ExpressionBuilder.Field("Emissions"));
			b.AddSelectElement("groupArray(" + dimensionAlias + ")", ExpressionBuilder.Field("Names_Emissions"));

			b.FromPart = $"FROM {dashboardItemQueryAlias} {CommandsBuilder.CrossJoin} {ExpressionBuilder.Field("BoxQuery")} ";

			string measureQueryAliasDataTyped = measure.IsDate() ? $"toUnixTimestamp({dashboardItemQueryAlias + "." + measureQueryAlias})" : dashboardItemQueryAlias + "." + measureQueryAlias;
			b.WherePart = $"{CommandsBuilder.Where} {measureQueryAliasDataTyped} {CommandsBuilder.NotBetween} {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Min")} {CommandsBuilder.And} {ExpressionBuilder.Field("BoxQuery")}.{ExpressionBuilder.Field("Max")}";

			return b;
		}

		/// <summary>
		/// The destination table path is resolved from the dataset. The data source id is only
		/// passed on to the overload below, where it is used for logging.
		/// </summary>
		public async Task AppendDataAsync(DataSet dataSet, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default)
		{
			var etlTableId = dataSet.DataSourceId;
			var destinationTableSchemaName = await GetDatasetTablePathAsync(dataSet, cToken);

			await AppendDataAsync(etlTableId, destinationTableSchemaName, queryResultStreaming, cToken);
		}

		/// <summary>
		/// Each call opens its own connection. The batch size comes from the LoadWindowSize
		/// setting, and the column names are taken from the stream after MapToStorableTypes, quoted
		/// through ExpressionBuilder.
		/// </summary>
		public async Task AppendDataAsync(int dataSourceId, string tableSchemaName, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default)
		{
			var connectionString = GetDataWarehouseConnectionString();
			await using var connection = new ClickHouseConnection(connectionString);

			var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

			var streaming = MapToStorableTypes(in queryResultStreaming);

			using var bulkCopyInterface = new ClickHouseBulkCopy(connection)
			{
				DestinationTableName = tableSchemaName,
				BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>(),
				ColumnNames = streaming.FieldsData.Select(fd => this.ExpressionBuilder.Field(fd.ColumnName).ToString()).ToList(),
			};

			var clickLogger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
			try
			{
				var sw = Stopwatch.StartNew();
				// InitAsync reads the destination column metadata that WriteToServerAsync needs,
				// so it must run first.
				await bulkCopyInterface.InitAsync();
				await bulkCopyInterface.WriteToServerAsync(streaming.RowsDataStreaming, cToken);
				sw.Stop();

				clickLogger.LogInformation("Loading incremental information from datasource with id {DataSource} to DWH : {ms} ms.", dataSourceId, sw.ElapsedMilliseconds);
			}
			catch (ClickHouseBulkCopySerializationException e)
			{
				// Only serialization failures are wrapped into SqlLoadException, with any inner
				// message appended. Every other exception propagates unchanged.
				clickLogger.LogError(e);
				throw new SqlLoadException(e.Message + (e.InnerException == null ? "" : ": " + e.InnerException.Message), e);
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException when no dataset has the given id.
		/// </summary>
		public async Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(int etlTableId, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
		{
			var etlTable = await DatabaseContext.DataSets.FindAsync([etlTableId], cToken)
				?? throw new KeyNotFoundException($"Cannot find Dataset with id = {etlTableId}");

			return await CheckDatasetLoadedInConfiguredSchemaAsync(etlTable, checkTransformations, checkDataSetQueryChanged, cToken);
		}

		/// <summary>
		/// Checks the configured ETL loading destination schema, which can differ from the schema
		/// the table is currently stored in.
		/// </summary>
		public Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(EtlTable etlTable, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
		{
			var location = GetEtlLoadingDestinationSchema(etlTable);

			return CheckDataSetLoadedAsync(location, etlTable, checkAnyRowsExistence: true, checkTransformations, checkDataSetQueryChanged, cToken);
		}

		public async Task<bool> CheckDataSetLoadedAsync(int etlTableId, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
		{
			var etlTable = await DatabaseContext.DataSets.FindAsync([etlTableId], cToken)
				?? throw new KeyNotFoundException($"Cannot find Dataset with id = {etlTableId}");

			return await CheckDataSetLoadedAsync(etlTable, checkTransformations, checkDataSetQueryChanged, cToken);
		}

		public async Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
		{
			// Unlike the overload above, this uses the schema where the table is actually stored,
			// as reported by DwhSchemasProvider.
			var location = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
			return await CheckDataSetLoadedAsync(location, etlTable, checkAnyRowsExistence: true, checkTransformations, checkDataSetQueryChanged, cToken);
		}

		/// <summary>
		/// Runs up to two ClickHouse queries: a table existence check, then an optional row check.
		/// DataSetLoadChecker is consulted only when transformation or query-change checks are
		/// requested.
		/// </summary>
		public async Task<bool> CheckDataSetLoadedAsync(string storageSchema, EtlTable etlTable, bool checkAnyRowsExistence = true, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default)
		{
			var datasetTableSchema = QuoteIdentifier(storageSchema) + "." + DwhTableNameHelper.GetEtlTableName(etlTable);

			// Table existence check query
			var queryBuilderPart1 = new QueryBuilder(this, $"EXISTS TABLE {datasetTableSchema}");

			var result = await GetScalarQueryResultAsync(queryBuilderPart1, cToken);
			// EXISTS TABLE returns a single UInt8 value, 0 or 1, so a missing table is reported as
			// not loaded straight away.
			if ((byte)result == 0)
			{
				return false;
			}

			// Stays true when the row check is skipped, so the result then reflects table
			// existence alone.
			var hasAnyRows = true;

			if (checkAnyRowsExistence)
			{
				// Table rows existence check query
				var queryBuilderPart2 = new QueryBuilder(this, $"SELECT COUNT(*) >= 1 FROM {datasetTableSchema}");

				result = await GetScalarQueryResultAsync(queryBuilderPart2, cToken);
				hasAnyRows = (byte)result == 1;
			}

			if (!checkTransformations && !checkDataSetQueryChanged)
			{
				return hasAnyRows;
			}

			return await DataSetLoadChecker.CheckDataSetLoadedAsync(etlTable, hasAnyRows, checkTransformations, checkDataSetQueryChanged, cToken);
		}

		/// <summary>
		/// Widens the dataset table's columns so that rows from the given query fit. The range of a
		/// column can only grow and its nullability can only be turned on. Columns that need no
		/// change are left out of the ALTER.
		/// </summary>
		public async Task ChangeFieldsToStorableTypesAsync(string datasetLocationSchema, DataSet dataSet, QueryBuilder query, bool changeStringsTypes = false, CancellationToken cToken = default)
		{
			ArgumentNullException.ThrowIfNull(dataSet);
			ArgumentNullException.ThrowIfNull(dataSet.DataSource);
			ArgumentNullException.ThrowIfNull(query);

			// First load dataset table schema object (do not execute any other CH queries as this class is not thread safe)
			var loadedDatasetTableSchema = await GetEtlTableSchemaOrDefaultAsync(datasetLocationSchema, dataSet, cToken);

			// Handle case when no dataset table in DWH is created
			if (loadedDatasetTableSchema == null)
			{
				return;
			}

			if (!changeStringsTypes)
			{
				// Text columns are dropped unless string types are being changed too. The same
				// flag is passed to GetQuerySchemaAsync, so both schemas are expected to contain
				// the same set of fields.
				loadedDatasetTableSchema = loadedDatasetTableSchema.Where(tc => tc.QueryFieldData.DataType != DataSetFieldDataType.Text)
					.ToArray();
			}

			// Then load Query Field Schema
			QueryFieldData[] loadingQuerySchema = await DataHandlersService.GetEtlDatabaseSourceHandler(dataSet.DataSource).
				GetQuerySchemaAsync(dataSet.DataSource, query, changeStringsTypes, cToken);

			// The counts must match exactly, because every table column is later paired with a
			// query field by name.
			if (loadedDatasetTableSchema.Length != loadingQuerySchema.Length)
			{
				throw new InvalidOperationException(
					"Uploaded dataset schema differs from loading query." +
					$" Query fields count [{loadingQuerySchema.Length}] not equals to uploaded data table columns count [{loadedDatasetTableSchema.Length}]");
			}

			// Then change types using data from previously returned objects
			var finalArraySize = loadingQuerySchema.Length;

			var datasetTableSchema = new List<QueryFieldData>(finalArraySize);
			for (var i = 0; i < finalArraySize; ++i)
			{
				var currentTableField = loadedDatasetTableSchema[i].QueryFieldData;

				// Search for proper query field schema metadata.
				var qf = loadingQuerySchema.FirstOrDefault(qf => qf.ColumnAlias == currentTableField.ColumnName)
					?? throw new InvalidOperationException("Uploaded dataset schema differs from loading query. Cannot find query field with the same alias to uploaded data table column name.");

				var tableMin = currentTableField.Min;
				var tableMax = currentTableField.Max;
				var queryMin = qf.Min;
				var queryMax = qf.Max;

				var newMinValue = LeftOuterRightValueOrRightOperandReduced(tableMin, qf.Min, Math.Min);
				var newMaxValue = LeftOuterRightValueOrRightOperandReduced(tableMax, qf.Max, Math.Max);

				// The range counts as the same when both bounds are null, or when the table range
				// already covers the query range. If the table has Min=0 and Max=255 and the query
				// has Min=-10 and Max=100, then 0<=-10 is false and the column is changed. A null
				// table bound against a non-null query bound also counts as a difference.
				var isRangeSame = (tableMin == null && queryMin == null || tableMin <= queryMin)
					&& (tableMax == null && queryMax == null || tableMax >= queryMax);

				var isNullabilitySame = currentTableField.Nullable == qf.Nullable;

				// Now compare specified properties for both objects and prefer the native type more.
				if (!isRangeSame || !isNullabilitySame)
				{
					currentTableField.Min = newMinValue;
					currentTableField.Max = newMaxValue;
					// Nullability is only ever widened; a nullable column stays nullable.
					currentTableField.Nullable = currentTableField.Nullable || qf.Nullable;

					datasetTableSchema.Add(currentTableField);
				}
			}


			// After checking and merging info from dataset and query, commit the new field settings changes
			if (datasetTableSchema.IsNullOrEmpty())
			{
				// Nothing to change, just return
				return;
			}

			var datasetTablePath = GetEtlTablePath(datasetLocationSchema, dataSet);
			// Each changed column becomes one MODIFY COLUMN clause, with its type produced by
			// GetSqlDataType from the merged type, nullability and bounds. All clauses go into a
			// single ALTER TABLE statement.
			var changeColumnCommands = datasetTableSchema
				.Select(s => new { Field = s, SqlType = GetSqlDataType(s.DataType, s.Nullable, s.Min, s.Max) })
				.Select(pair => $"MODIFY COLUMN {ExpressionBuilder.Field(pair.Field.ColumnName)} {pair.SqlType}");

			var query1 = $"ALTER TABLE {datasetTablePath} " + string.Join(", ", changeColumnCommands);

			// The linked source lets the command be cancelled through the caller's token as well
			// as through this source.
			var innerCTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);

			using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());
			using var cmd = connection.CreateCancellableCommand(ClickhouseConnectionFactory, innerCTokenSource.Token);
			await InitAndExecuteCancellableCommandAsync(innerCTokenSource, cmd, query1);
		}

		/// <summary>
		/// Constructs an ETL shared web storage table column schema.
		/// </summary>
		public async Task<ColumnSchema[]?> GetEtlTableSchemaOrDefaultAsync(string etlTableLocationSchema, EtlTable etlTable, CancellationToken cToken = default)
		{
			ArgumentNullException.ThrowIfNull(etlTable);
			ArgumentNullException.ThrowIfNull(etlTable.DataSource);
			ArgumentNullException.ThrowIfNull(etlTable.DataSource.Parameters);

			// Only the existence of the table is checked here; an empty table still yields a
			// schema.
			var isTableLoaded = await CheckDataSetLoadedAsync(etlTableLocationSchema, etlTable, checkAnyRowsExistence: false, cToken: cToken);

			// Handle case when no dataset table is created in DWH
			if (!isTableLoaded)
			{
				return null;
			}

			// The schema starts from the fields registered for the dataset. Each stored column
			// alias becomes the column name, while the native type and bounds are filled in from
			// ClickHouse below.
			var datasetFieldsInfo = await DatabaseContext.EtlTableFields
				.Where(f => f.EtlTableId == etlTable.Id)
				.Select(dsf => new ColumnSchema
				{
					QueryFieldData = new QueryFieldData
					{
						ColumnAlias = null,
						ColumnName = dsf.ColumnAlias,
						DataType = dsf.DataType
					},
					NativeColumnType = null
				})
				.ToArrayAsync(cToken);

			var innerCTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);
			var dwhConnectionString = GetDataWarehouseConnectionString();

			var datasetTable = DwhTableNameHelper.GetEtlTableName(etlTable);

			using var dwhConnection = new ClickHouseConnection(dwhConnectionString);
			using var dwhCmd = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, innerCTokenSource.Token);

			// Columns in the sorting key or primary key are excluded from the query. Registered
			// fields for those columns are still returned, but without a native type.
			dwhCmd.CommandText = CreateShowColumnsQueryString(etlTableLocationSchema, datasetTable);

			using var reader = await dwhCmd.ExecuteCancellableReaderAsync(innerCTokenSource);

			while (await reader.ReadAsync(cToken))
			{
				// Any column in ClickHouse that has no registered field raises an error instead of
				// being skipped.
				var fieldAlias = await reader.GetFieldValueAsync<string>("name", cToken);
				var currentColumn = datasetFieldsInfo.FirstOrDefault(dsf => dsf.QueryFieldData.ColumnName == fieldAlias);
				var currentField = currentColumn?.QueryFieldData;

				if (currentField == null)
				{
					throw new InvalidOperationException("Got unregistered field from dataset storage table.");
				}

				// is_nullable is 1 when the type name contains "Nullable" anywhere, matched
				// case-insensitively.
				currentField.Nullable = (await reader.GetFieldValueAsync<byte>("is_nullable", cToken)) == 1;
				var columnType = await reader.GetFieldValueAsync<string>("type", cToken);
				currentColumn!.NativeColumnType = columnType;

				if (currentField.DataType == DataSetFieldDataType.Text)
				{
					// For a FixedString(N) column the length N becomes Max, so FixedString(16)
					// gives Max=16. A plain String column leaves Max unchanged.
					var stringFixedLengthRegex = new System.Text.RegularExpressions.Regex("FixedString\\((\\d*)\\)");
					var matchResult = stringFixedLengthRegex.Match(columnType);

					if (matchResult.Success)
					{
						currentField.Max = long.Parse(matchResult.Groups[1].ToString());
					}
				}
				else if (currentField.DataType == DataSetFieldDataType.WholeNumber)
				{
					(long min, ulong max) = ClickHouseTypeBoundsMapper.GetIntegerBounds(columnType);

					currentField.Min = min;
					// The unsigned upper bound is clamped to fit a long. The UInt64 maximum,
					// 18446744073709551615, becomes 9223372036854775807.
					currentField.Max = max > long.MaxValue ? long.MaxValue : (long)max;
				}
			}

			return datasetFieldsInfo;
		}

		#endregion


		/// <summary>
		/// Both names must be non-empty and are inserted as escaped string literals. The results
		/// come back in column position order.
		/// </summary>
		private static string CreateShowColumnsQueryString(string schema, string table)
		{
			ArgumentException.ThrowIfNullOrEmpty(schema);
			ArgumentException.ThrowIfNullOrEmpty(table);

			return
@$"{CommandsBuilder.Select}
    name,
    type,
    ilike(type, '%Nullable%') as is_nullable
{CommandsBuilder.From} system.columns
{CommandsBuilder.Where} database='{EscapeStringLiteral(schema)}' and table='{EscapeStringLiteral(table)}' and is_in_sorting_key=0 and is_in_primary_key=0
{CommandsBuilder.OrderBy} ""position""";
		}

		private static string EscapeStringLiteral(string value)
		{
			// Backslashes are doubled first, so the backslash added before each quote is not
			// doubled again; for example, a'b\ becomes a\'b\\.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
	}
}
