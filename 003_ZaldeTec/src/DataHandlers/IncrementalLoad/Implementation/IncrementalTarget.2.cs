/*
 * Writes incremental data into a dataset's data warehouse table and answers the two questions the
 * loader engines ask before loading: the current maximum of the incremental field and the last
 * order index. The engines read those values first, then pass an opened source stream to either an
 * append overload or the replace method. Every table path is built in the schema named by the
 * shared IncrementalLoadContext. Storage and warehouse handlers are fetched from the data handlers
 * service on each call. Replacement never deletes rows in place. It builds a new table from a
 * union of kept and incoming rows, swaps it in by rename, and notifies subscribers through the
 * publisher.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation
{
	/// <inheritdoc />
	public sealed class IncrementalTarget : IIncrementalTarget
	{
		private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
		private readonly IDataHandlersService _dataHandlersService;
		/// <summary>
		/// Supplies DatasetDestinationSchemaName, the schema used by every table path, copy, delete
		/// and rename in this class.
		/// </summary>
		private readonly IncrementalLoadContext _context;
		private readonly IPublisher _eventsPublisher;
		
		/// <inheritdoc />
		public IncrementalTarget(
			ZaldeTecDatabaseContext zaldeTecDatabase, 
			IDataHandlersService dataHandlersService, 
			IncrementalLoadContext context, 
			IPublisher eventsPublisher)
		{
			_zaldeTecDatabase = zaldeTecDatabase;
			_dataHandlersService = dataHandlersService;
			_context = context;
			_eventsPublisher = eventsPublisher;
		}
		
		/// <summary>
		/// Only appends the stream. Unlike the four-argument overload, it does not adjust column
		/// types, string limits or storage optimizations, and it does not check the stream for
		/// null.
		/// </summary>
		public Task AppendIncrementalDataStreamAsync(
			DataSet dataSet, 
			QueryResultStreaming queryResultStreaming, 
			CancellationToken cToken = default)
		{
			ArgumentNullException.ThrowIfNull(dataSet);
			
			IStorable dwhStore = _dataHandlersService.GetDefaultStorableHandler();

			return dwhStore.AppendDataAsync(dataSet, queryResultStreaming, cToken);
		}

		public async Task AppendIncrementalDataStreamAsync(
			DataSet dataSet, 
			QueryResultStreaming queryResultStreaming, 
			QueryBuilder queryResultQuery,
			CancellationToken cToken = default)
		{
			ArgumentNullException.ThrowIfNull(dataSet);
			ArgumentNullException.ThrowIfNull(queryResultStreaming);
			ArgumentNullException.ThrowIfNull(queryResultQuery);

			IStorable dwhStore = _dataHandlersService.GetDefaultStorableHandler();
			
			// Column types and string length limits are adjusted before the append so that
			// incoming values described by the source query fit the existing columns.
			// Optimizations run last, after the data is in place.
			await dwhStore.ChangeFieldsToStorableTypesAsync(_context.DatasetDestinationSchemaName, dataSet, queryResultQuery, false, cToken);
			await dwhStore.UnsetStringColumnsLimitationsAsync(dataSet, cToken);
			await dwhStore.AppendDataAsync(dataSet, queryResultStreaming, cToken);
			await dwhStore.PerformStorageOptimizationsAsync(_context.DatasetDestinationSchemaName, dataSet, cToken: cToken);
		}

		public async Task ReplaceIncrementalDataStreamAsync(
			DataSet dataSet, 
			QueryResultStreaming queryResultStreaming, 
			QueryBuilder queryResultQuery, 
			string incrementFieldName, 
			object startIncrementValue, 
			DataSetFieldDataType incrementValueType, 
			CancellationToken cToken = default)
		{
			ArgumentNullException.ThrowIfNull(dataSet);
			ArgumentNullException.ThrowIfNull(queryResultStreaming);
			ArgumentNullException.ThrowIfNull(queryResultQuery);

			IStorable dwhStore = _dataHandlersService.GetDefaultStorableHandler();

			await dwhStore.ChangeFieldsToStorableTypesAsync(_context.DatasetDestinationSchemaName, dataSet, queryResultQuery, false, cToken);
			await dwhStore.UnsetStringColumnsLimitationsAsync(dataSet, cToken);

			AbstractDataWarehouseHandler dwh = _dataHandlersService.GetDefaultDataWarehouseHandler();

			// For a table named sales, the helper tables are sales_New, which becomes the result,
			// and sales_TempInc, which only holds the incoming rows. Both start as copies of the
			// current table's structure.
			string dataSetName = DwhTableNameHelper.GetEtlTableName(dataSet);
			string newTableName = $"{dataSetName}_New";
			string tempTableName = $"{dataSetName}_TempInc";
			string fullTempTableName = $"{dwh.QuoteIdentifier(_context.DatasetDestinationSchemaName)}.{dwh.QuoteIdentifier(tempTableName)}";

			await dwhStore.DuplicateTableAsync(_context.DatasetDestinationSchemaName, dataSetName, newTableName, false, cToken);
			await dwhStore.DuplicateTableAsync(_context.DatasetDestinationSchemaName, dataSetName, tempTableName, false, cToken);
			// The temp table is written by its quoted schema-qualified path, so the incoming
			// stream lands outside the live table until the swap.
			await dwhStore.AppendDataAsync(dataSet.DataSourceId, fullTempTableName, queryResultStreaming, cToken);

			QueryBuilder selectFromOriginalTable = _dataHandlersService.GetEmptyQueryBuilderDefaultDataWarehouse();
			
			selectFromOriginalTable.SelectPart = "*";
			selectFromOriginalTable.FromPart = dwhStore.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet);
			// The start value is sent as a typed query parameter. Old rows whose field is at or
			// below it are kept, and anything above it comes only from the incoming data. For
			// example, with a rewound start of 950, stored rows with values 951 to 1000 are
			// dropped and replaced by whatever the source stream delivered.
			selectFromOriginalTable.QueryParameters.Add(new("incValue", startIncrementValue, incrementValueType));
			selectFromOriginalTable.WherePart = $"{selectFromOriginalTable.DbHandler.QuoteIdentifier(incrementFieldName)} <= @incValue";

			QueryBuilder selectFromIncomingData = _dataHandlersService.GetEmptyQueryBuilderDefaultDataWarehouse();

			selectFromIncomingData.SelectPart = "*";
			selectFromIncomingData.FromPart = fullTempTableName;
			
			// UNION ALL keeps duplicates, so a row present both in kept old rows and in the
			// incoming data appears twice. The two selects use * and rely on both tables sharing
			// one column layout, which the earlier duplication provides.
			QueryBuilder unionOfTwoSelects = dwh.ConstructUnionAllQuery(new List<QueryBuilder>(){ selectFromOriginalTable, selectFromIncomingData });

			await dwhStore.InsertQueryToTableAsync(_context.DatasetDestinationSchemaName, newTableName, unionOfTwoSelects.StringRepresentation, unionOfTwoSelects.QueryParameters, cToken);
			await _eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.DataLoading), cToken);
			// Subscribers are told about the _New table while it still has that name, before the
			// old table is deleted and the rename happens. If any step throws, the later deletes
			// and the rename do not run, and the helper tables can remain.
			await _eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(dataSet.Id, _context.DatasetDestinationSchemaName, newTableName), cToken);
			await dwhStore.DeleteDataWarehouseTableAsync(_context.DatasetDestinationSchemaName, tempTableName, false, cToken);
			await dwhStore.DeleteDataWarehouseTableAsync(_context.DatasetDestinationSchemaName, dataSetName, false, cToken);
			await dwhStore.RenameTableAsync(_context.DatasetDestinationSchemaName, newTableName, dataSetName, cToken);
			await dwhStore.PerformStorageOptimizationsAsync(_context.DatasetDestinationSchemaName, dataSet, cToken: cToken);
		}

		/// <inheritdoc />
		public async Task<object> GetMaxIncrementalFieldValueAsync(int dataSetId, int fieldId, CancellationToken cToken = default)
		{
			// The data source is included because the overload below throws when
			// DataSet.DataSource is null. The field is matched by its id alone, without checking
			// that it belongs to this dataset.
			DataSet dataSet = await _zaldeTecDatabase.DataSets
				.Include(ds => ds.DataSource)
				.FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken) ??
				throw new KeyNotFoundException($"Набор данных с id='{dataSetId}' не найден");

			DataSetField dataSetField = await _zaldeTecDatabase.DataSetFields.FirstOrDefaultAsync(f => f.Id == fieldId, cToken) ??
				throw new KeyNotFoundException($"Поле с id='{fieldId}' не найдено");

			dataSetField.DataSet = dataSet;
			
			return await GetMaxIncrementalFieldValueAsync(dataSetField, cToken);
		}
		
		/// <inheritdoc />
		public Task<object> GetMaxIncrementalFieldValueAsync(DataSetField dataSetField, CancellationToken cToken = default)
		{
			// Requires the field to carry its DataSet and DataSource. Callers must attach them, as
			// the int overload and the engine's field validation do.
			ArgumentNullException.ThrowIfNull(dataSetField.DataSet);
			ArgumentNullException.ThrowIfNull(dataSetField.DataSet.DataSource);

			DataSet dataSet = dataSetField.DataSet;

			if (dataSet.DataSource.Category != DataSourceCategory.DatabaseSource)
			{
				throw new NotImplementedException("Incremental load for non DB data sources is not implemented");
			}
			
			// Table scan
			IDataWarehouse dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
			IStorable dwhStore = _dataHandlersService.GetDefaultStorableHandler();

			// Takes MAX over the column alias in the warehouse table, not over the source. On an
			// empty table the result is whatever the warehouse returns for MAX, which the offset
			// engine treats as "no value" when it is null or DBNull.
			string dataSetDwhTablePath = dwhStore.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet);

			QueryBuilder queryBuilder = new(dwhHandler)
			{
				SelectPart = $"MAX({dwhHandler.QuoteIdentifier(dataSetField.ColumnAlias)})",
				FromPart = dataSetDwhTablePath
			};

			return dwhHandler.GetScalarQueryResultAsync(queryBuilder, cToken);
		}
		
		/// <inheritdoc />
		public async Task<(long orderIndex, string columnName)> GetLastOrderIndexColumnIncrementalInfoAsync(DataSet dataSet, CancellationToken cToken = default)
		{
			IDataWarehouse dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
			IStorable dwhStore = _dataHandlersService.GetDefaultStorableHandler();

			string datasetTablePath = dwhStore.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet);

			// The 0=1 condition returns no rows but still yields column metadata, which is enough
			// to find the last column's name.
			QueryBuilder queryBuilder1 = new QueryBuilder(dwhHandler)
			{
				FromPart = datasetTablePath, 
				WherePart = "0=1"
			};

			QueryResult wheredOneRowData = await dwhHandler.GetDataWarehouseQueryResult(queryBuilder1, 1, true, cToken);

			string lastColumnName = wheredOneRowData.QueryData.FieldData.Last().ColumnName;

			QueryBuilder queryBuilder2 = new QueryBuilder(dwhHandler)
			{
				SelectPart = $"max({dwhHandler.QuoteIdentifier(lastColumnName)})",
				FromPart = datasetTablePath
			};

			long maxOrderIndex;
			
			try
			{
				// Any failure of the scalar read or the conversion is wrapped in
				// InvalidOperationException. Convert.ToInt64 throws for DBNull or non-numeric
				// values and returns 0 for a null reference.
				maxOrderIndex = Convert.ToInt64(await dwhHandler.GetScalarQueryResultAsync(queryBuilder2, cToken));
			}
			catch (Exception exc)
			{
				throw new InvalidOperationException("Last dwh dataset table column must be order column with type Int64", exc);
			}
			
			return new(maxOrderIndex, lastColumnName);
		}
	}
}
