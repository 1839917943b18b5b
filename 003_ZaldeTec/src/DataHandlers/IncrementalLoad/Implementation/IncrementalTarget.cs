/*
 * Writes incremental data into warehouse tables in the schema named by the scoped load context.
 * Both write paths first convert columns to storable types and lift string length limits, and both
 * report row counts before and after loading. The append path writes straight into the dataset
 * table. The replace path builds the new content in side tables, notifies subscribers, and then
 * swaps the result in by delete and rename. Two read helpers give the engines the incremental
 * field's current maximum and the name and maximum of the order column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation;

public sealed class IncrementalTarget : IIncrementalTarget
{
    private readonly ZaldeTecDatabaseContext         _zaldeTecDatabase;
    private readonly IDataHandlersService         _dataHandlersService;
    /// <summary>
    /// Supplies DatasetDestinationSchemaName, which every table path and DDL call in this class is
    /// built from.
    /// </summary>
    private readonly IncrementalLoadContext       _context;
    private readonly IPublisher _eventsPublisher;

    public IncrementalTarget(ZaldeTecDatabaseContext zaldeTecDatabase, IDataHandlersService dataHandlersService,
        IncrementalLoadContext context, IPublisher eventsPublisher)
    {
        _zaldeTecDatabase       = zaldeTecDatabase;
        _dataHandlersService = dataHandlersService;
        _context             = context;
        _eventsPublisher     = eventsPublisher;
    }

    /// <summary>
    /// Null arguments throw before any warehouse call. Column types are adjusted and string limits
    /// removed before writing, so incoming values fit the table. Row counts are taken just before
    /// and just after the append; the increment count is whatever the store reports, which need not
    /// equal their difference.
    /// </summary>
    public async Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(DataSet dataSet,
        SerializationTypes.QueryResultStreaming queryResultStreaming, QueryBuilder queryResultQuery,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(queryResultStreaming);
        ArgumentNullException.ThrowIfNull(queryResultQuery);

        IStorable               dwhStore         = _dataHandlersService.GetDefaultStorableHandler();
        AbstractDataWarehouseHandler dwh         = _dataHandlersService.GetDefaultDataWarehouseHandler();
        await dwhStore.ChangeFieldsToStorableTypesAsync(_context.DatasetDestinationSchemaName, dataSet, queryResultQuery, false, cToken);
        await dwhStore.UnsetStringColumnsLimitationsAsync(dataSet, cToken);
        var    datasetTableName        = await dwh.GetDatasetTablePathAsync(dataSet, cToken);
        var    countBeforeIncLoading   = await dwhStore.GetRecordsQtyInTableAsync(datasetTableName, null, cToken);
        var    countChanged            = await dwhStore.AppendIncrementalDataAsync(dataSet.DataSourceId, datasetTableName, queryResultStreaming, cToken);
        var    countAfterIncLoading    = await dwhStore.GetRecordsQtyInTableAsync(datasetTableName, null, cToken);

        // Storage optimizations run only after all counting and writing, as the last step of both
        // write paths.
        await dwhStore.PerformStorageOptimizationsAsync(_context.DatasetDestinationSchemaName, dataSet,
            cToken: cToken);

        return new IncrementalDataAppendResult
        {
            RecordsQtyBeforeLoading  = countBeforeIncLoading,
            IncrementRecordsQty      = countChanged,
            RecordsQtyAfterLoading   = countAfterIncLoading,
            QueryBuilder             = queryResultQuery
        };
    }

    /// <summary>
    /// Rebuilds the table instead of deleting rows in place. For a table "Sales", "Sales_TempInc"
    /// receives only the incoming stream. "Sales_New" is filled with the old rows whose field is at
    /// or below the start value plus everything in the temp table. The original is then dropped and
    /// "Sales_New" renamed to "Sales".
    /// </summary>
    public async Task<IncrementalDataAppendResult> ReplaceIncrementalDataStreamAsync(DataSet dataSet,
        SerializationTypes.QueryResultStreaming queryResultStreaming, QueryBuilder queryResultQuery, 
        string incrementFieldName, object startIncrementValue, DataSetFieldDataType incrementValueType, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(queryResultStreaming);
        ArgumentNullException.ThrowIfNull(queryResultQuery);

        IStorable             dwhStore            = _dataHandlersService.GetDefaultStorableHandler();
        AbstractDataWarehouseHandler dwh          = _dataHandlersService.GetDefaultDataWarehouseHandler();
        await dwhStore.ChangeFieldsToStorableTypesAsync(_context.DatasetDestinationSchemaName, dataSet, queryResultQuery, false, cToken);
        await dwhStore.UnsetStringColumnsLimitationsAsync(dataSet, cToken);
        var    dataSetName             = ETL.Helpers.DwhTableNameHelper.GetEtlTableName(dataSet);
        var    newTableName            = dataSetName + "_New";
        var    tempTableName           = dataSetName + "_TempInc";
        var    datasetTableName        = dwh.QuoteIdentifier(_context.DatasetDestinationSchemaName) + "." + dwh.QuoteIdentifier(dataSetName);
        var    tempDatasetTableName    = dwh.QuoteIdentifier(_context.DatasetDestinationSchemaName) + "." + dwh.QuoteIdentifier(tempTableName);
        
        await dwhStore.DuplicateTableAsync(_context.DatasetDestinationSchemaName, dataSetName, newTableName, false, cToken);
        await dwhStore.DuplicateTableAsync(_context.DatasetDestinationSchemaName, dataSetName, tempTableName, false, cToken);
        // The "before" count is taken on the original table, which is untouched until the swap.
        var    countBeforeIncLoading   = await dwhStore.GetRecordsQtyInTableAsync(datasetTableName, null, cToken);
        // The stream goes into the temp table, so the original table keeps its old content while
        // loading runs.
        var    countChanged            = await dwhStore.AppendIncrementalDataAsync(dataSet.DataSourceId, tempDatasetTableName, queryResultStreaming, cToken);
        var    selectOldQuery          = _dataHandlersService.GetEmptyQueryBuilderDefaultDataWarehouse();
        selectOldQuery.SelectPart      = "*";
        selectOldQuery.FromPart        = dwhStore.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet);
        // The start value is passed as a typed parameter using the column's data type, so the
        // comparison is done in the column's own type rather than as text.
        selectOldQuery.QueryParameters.Add(new QueryParameters.QueryParameter("incValue",
            startIncrementValue, incrementValueType));
        // Keeps old rows with field value at or below the start value. With start 993, old rows at
        // 993 and below survive; anything newer must come from the temp table.
        selectOldQuery.WherePart       = selectOldQuery.DbHandler.QuoteIdentifier(incrementFieldName) + " <= @incValue";
        var    selectTempQuery         = _dataHandlersService.GetEmptyQueryBuilderDefaultDataWarehouse();
        selectTempQuery.SelectPart     = "*";
        selectTempQuery.FromPart       = tempDatasetTableName;
        // UNION ALL does not remove duplicates, so rows present in both parts appear twice in the
        // new table.
        var    combinedQuery           = dwh.ConstructUnionAllQuery([selectOldQuery, selectTempQuery]);
        await dwhStore.InsertQueryToTableAsync(_context.DatasetDestinationSchemaName, newTableName, combinedQuery.StringRepresentation,
            combinedQuery.QueryParameters, cToken);
        // уведомляем других подписчиков, что данные готовы к дальнейшей загрузке (в соответствии с настройками таблицы)
        await _eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.Completed), cToken);
        await _eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(dataSet.Id, _context.DatasetDestinationSchemaName, newTableName), cToken);

        // Order matters: temp and original are dropped before the rename, so between the second
        // drop and the rename the dataset table name does not exist.
        await dwhStore.DeleteDataWarehouseTableAsync(_context.DatasetDestinationSchemaName, tempTableName, false, cToken);
        await dwhStore.DeleteDataWarehouseTableAsync(_context.DatasetDestinationSchemaName, dataSetName, false, cToken);
        await dwhStore.RenameTableAsync(_context.DatasetDestinationSchemaName, newTableName, dataSetName, cToken);
        // The "after" count reads the renamed table through the same path as the "before" count.
        var    countAfterIncLoading    = await dwhStore.GetRecordsQtyInTableAsync(datasetTableName, null, cToken);

        await dwhStore.PerformStorageOptimizationsAsync(_context.DatasetDestinationSchemaName, dataSet,
            cToken: cToken);

        return new IncrementalDataAppendResult
        {
            RecordsQtyBeforeLoading  = countBeforeIncLoading,
            IncrementRecordsQty      = countChanged,
            RecordsQtyAfterLoading   = countAfterIncLoading,
            QueryBuilder             = queryResultQuery
        };
    }
    
    /// <summary>
    /// Resolves dataset and field by id, throwing KeyNotFoundException for either, and attaches the
    /// dataset so the other overload's null checks pass.
    /// </summary>
    public async Task<object?> GetMaxIncrementalFieldValueAsync(int dataSetId, int fieldId, CancellationToken cToken = default)
    {
        DataSet     dataSet         = await _zaldeTecDatabase.DataSets
                                          .Include(ds => ds.DataSource)
                                          .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken)
                                   ?? throw new KeyNotFoundException($"Набор данных с id='{dataSetId}' не найден");
        DataSetField dataSetField    = await _zaldeTecDatabase.DataSetFields
                                          .FirstOrDefaultAsync(f => f.Id == fieldId, cToken)
                                   ?? throw new KeyNotFoundException($"Поле с id='{fieldId}' не найдено");
        dataSetField.DataSet         = dataSet;

        return await GetMaxIncrementalFieldValueAsync(dataSetField, cToken);
    }

    /// <summary>
    /// Needs DataSet and DataSource attached. Only DB-category sources are supported; others throw
    /// NotImplementedException. Runs SELECT MAX over the field's ColumnAlias in the dataset's
    /// warehouse table and returns the raw scalar, which SQL gives as NULL for an empty table.
    /// </summary>
    public Task<object?> GetMaxIncrementalFieldValueAsync(DataSetField dataSetField, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSetField.DataSet);
        ArgumentNullException.ThrowIfNull(dataSetField.DataSet.DataSource);
        
        DataSet dataSet = dataSetField.DataSet;
        if (dataSet.DataSource.Category != DataSourceCategory.DB)
        {
            throw new NotImplementedException("Incremental load for non DB data sources is not implemented");
        }
        
        IDataWarehouse              dataWarehouseHandler    = _dataHandlersService.GetDefaultDataWarehouseHandler();
        IStorable                   dwh                     = _dataHandlersService.GetDefaultStorableHandler();
        QueryBuilder                queryBuilder            = new (dataWarehouseHandler)
        {
            SelectPart  =  "MAX(" + dataWarehouseHandler.QuoteIdentifier(dataSetField.ColumnAlias) + ")",
            FromPart    =   dwh.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet)
        };
        
        return dataWarehouseHandler.GetScalarQueryResultAsync(queryBuilder, cToken);
    }

    /// <summary>
    /// Treats the last column of the dataset table as the order column and returns its name with
    /// its current maximum as Int64.
    /// </summary>
    public async Task<(long,string)> GetLastOrderIndexColumnIncrementalInfoAsync(DataSet dataSet, CancellationToken cToken = default) //return max
    {
        IDataWarehouse              dataWarehouseHandler    = _dataHandlersService.GetDefaultDataWarehouseHandler();
        IStorable                   dwh                     = _dataHandlersService.GetDefaultStorableHandler();
        var datasetTablePath = dwh.GetEtlTablePath(_context.DatasetDestinationSchemaName, dataSet);
        // WHERE 0=1 returns no rows but still yields column metadata, which is all that is needed
        // to find the last column's name.
        QueryBuilder                queryBuilder            = new (dataWarehouseHandler)
        {
            FromPart  =  datasetTablePath,
            WherePart = "0=1"
        };
        var result = await dataWarehouseHandler.GetDataWarehouseQueryResult(queryBuilder, 1, true, cToken);
        string orderColumn = result.QueryData.FieldData.Last().ColumnName;

        queryBuilder = new(dataWarehouseHandler)
        {
            SelectPart = "max(" + dataWarehouseHandler.QuoteIdentifier(orderColumn) + ")",
            FromPart = datasetTablePath
        };
        long maxOrderIndex;
        try
        {
            // Any failure in the query or the Int64 conversion is rethrown as
            // InvalidOperationException, with the original exception kept as inner.
            maxOrderIndex = Convert.ToInt64(await dataWarehouseHandler.GetScalarQueryResultAsync(queryBuilder, cToken));
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("Last dwh dataset table column must be order column with type Int64", e);
        }
        return (maxOrderIndex, orderColumn);
    }
}
