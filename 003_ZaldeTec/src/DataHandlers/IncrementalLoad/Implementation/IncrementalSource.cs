/*
 * Builds and starts streamed queries that read rows for incremental loads from database data
 * sources. Each path asks the default data warehouse handler for the dataset's transformations
 * query with a 300-second timeout. It wraps that query as a CTE and selects from it with a builder
 * tied to the dataset's database handler. The field-based path also filters on the incremental
 * column, and the identifier-based overload loads the dataset and field and then hands off to it.
 * Every path returns the open stream together with a clone of the query builder it used.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation;

public class IncrementalSource : IIncrementalSource
{
    private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
    private readonly IDataHandlersService _dataHandlersService;

    public IncrementalSource(ZaldeTecDatabaseContext zaldeTecDatabase, IDataHandlersService dataHandlersService)
    {
        _zaldeTecDatabase = zaldeTecDatabase;
        _dataHandlersService = dataHandlersService;
    }

    /// <summary>
    /// Throws InvalidOperationException when either the dataset or the field is not found.
    /// </summary>
    public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(
            int dataSetId,
            int fieldId,
            object maxIncrementalFieldValue,
            CancellationToken cToken = default)
    {
        var dataSet =
            await _zaldeTecDatabase
                .DataSets
                .Include(ds => ds.DataSource)
                .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

        if (dataSet is null)
        {
            throw new InvalidOperationException($"Cannot find dataset with id = {dataSetId}");
        }

        var incrementalField =
            await _zaldeTecDatabase
                .DataSetFields
                .FirstOrDefaultAsync(f => f.Id == fieldId, cToken);

        if (incrementalField is null)
        {
            throw new InvalidOperationException($"Cannot find dataset field with id = {fieldId}");
        }

        // The field is loaded without its dataset. Linking the dataset fetched above, with its
        // DataSource included, satisfies the null checks of the overload called next.
        incrementalField.DataSet = dataSet;
        return await GetIncrementalStreamedDataAsync(incrementalField, maxIncrementalFieldValue, cToken);
    }

    /// <summary>
    /// Reads every row of the transformations query with no filter. Only DB-category sources are
    /// supported, and any other category throws NotImplementedException.
    /// </summary>
    public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(
            DataSet dataSet,
            CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(dataSet.DataSource);

        var dataSource = dataSet.DataSource;

        if (dataSource.Category != DataSourceCategory.DB)
        {
            throw new NotImplementedException("Incremental load for non DB data sources is not implemented.");
        }

        var databaseHandler = _dataHandlersService.GetDatabaseHandler(dataSet, etl: true);

        var transformationsData =
            await _dataHandlersService.GetDefaultDataWarehouseHandler()
                .ConstructQueryByTransformationsAsync(
                    dataSet,
                    dataSource,
                    TimeSpan.FromSeconds(300),
                    cToken);

        var queryBuilder = new QueryBuilder(databaseHandler);
        // FROM names the CTE added on the next line, so both must use the same identifier.
        queryBuilder.FromPart = databaseHandler.QuoteIdentifier("TransformationsInnerQuery1h37gf6s5");

        queryBuilder.AddCte("TransformationsInnerQuery1h37gf6s5", transformationsData.Query);

        // Parameters are fetched only when the collection is null. The loaded list stays on the
        // data source entity, and an existing empty list is used as it is.
        if (dataSource.Parameters is null)
        {
            dataSource.Parameters =
                await _zaldeTecDatabase.DataSourceParameters
                    .Where(p => p.DataSourceId == dataSource.Id)
                    .ToListAsync(cToken);
        }

        var result =
            await databaseHandler.GetQueryResultStreamedAsync(dataSource, queryBuilder.ToString(), null, cToken);

        // No query parameters are passed, so this method adds none to the returned clone.
        return (result, queryBuilder.Clone());
    }

    public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder resultQuery)>
        GetIncrementalStreamedDataAsync(
            DataSetField dataSetField,
            object maxIncrementalFieldValue,
            CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSetField);
        ArgumentNullException.ThrowIfNull(dataSetField.DataSet);
        ArgumentNullException.ThrowIfNull(dataSetField.DataSet.DataSource);

        var dataSet = dataSetField.DataSet;
        var dataSource = dataSet.DataSource;

        if (dataSource.Category != DataSourceCategory.DB)
        {
            throw new NotImplementedException("Incremental load for non DB data sources is not implemented.");
        }

        var databaseHandler = _dataHandlersService.GetDatabaseHandler(dataSet, etl: true);

        var transformationsData =
            await _dataHandlersService.GetDefaultDataWarehouseHandler()
                .ConstructQueryByTransformationsAsync(
                    dataSet,
                    dataSource,
                    TimeSpan.FromSeconds(300),
                    cToken);

        // A stored maximum given as null or DBNull marks the first load.
        var isFirstData = maxIncrementalFieldValue is null or DBNull;

        // The first load keeps all rows whose incremental column is not null. Later loads keep
        // only rows strictly above the maximum. For example, with a maximum of 1500, an integer
        // column yields 1501 and up, and a row equal to 1500 is skipped.
        var whereCondition = isFirstData
            ? databaseHandler.ExpressionBuilder.IsNotNull(
                new Expr(databaseHandler.QuoteIdentifier(dataSetField.ColumnAlias)))
            : $"{databaseHandler.QuoteIdentifier(dataSetField.ColumnAlias)} > {databaseHandler.GetParameterString("incMaxParam")}";

        var queryBuilder = new QueryBuilder(databaseHandler);
        queryBuilder.FromPart = databaseHandler.QuoteIdentifier("TransInnerQry1h37gf6s5");
        queryBuilder.WherePart = whereCondition;

        queryBuilder.AddCte("TransInnerQry1h37gf6s5", transformationsData.Query);

        if (dataSource.Parameters is null)
        {
            dataSource.Parameters =
                await _zaldeTecDatabase.DataSourceParameters
                    .Where(p => p.DataSourceId == dataSource.Id)
                    .ToListAsync(cToken);
        }

        // The parameter is built on every call and typed by the field's DataType, but it is sent
        // to the database only when a previous maximum exists.
        var increamentalParameter =
            new QueryParameter("incMaxParam", maxIncrementalFieldValue, dataSetField.DataType);

        var result =
            isFirstData
                ? await databaseHandler.GetQueryResultStreamedAsync(
                    dataSource, queryBuilder.ToString(), null, cToken)
                : await databaseHandler.GetQueryResultStreamedAsync(
                    dataSource, queryBuilder.ToString(), null, cToken, increamentalParameter);

        // The clone gains the parameter only when the WHERE clause references it, so the returned
        // builder carries exactly the parameter its SQL uses.
        var resultQueryBuilder = queryBuilder.Clone();

        if (!isFirstData)
        {
            resultQueryBuilder.QueryParameters.Add(increamentalParameter);
        }

        return (result, resultQueryBuilder);
    }
}
