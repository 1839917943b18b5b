/*
 * Builds streaming reads over a data set's transformed query for incremental loading. The default
 * data warehouse handler turns the data set's transformations into SQL. That SQL is wrapped as a
 * CTE and queried through a QueryBuilder bound to the data set's database handler. The opened
 * stream is returned with a clone of the builder. The field-based overloads filter to rows whose
 * incremental column exceeds the last loaded maximum, or to all rows where it is non-null when no
 * maximum exists. Only PostgreSQL sources are supported; other categories throw
 * NotImplementedException.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.ZaldeTecDatabase;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation
{
    /// <summary>
    /// The incremental source.
    /// </summary>
    /// <seealso cref="IIncrementalSource" />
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
        /// Resolves both identifiers and then delegates to the field-based overload. An unknown
        /// data set identifier throws InvalidOperationException.
        /// </summary>
        public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder queryBuilder)> GetIncrementalStreamedDataAsync(int dataSetId, int fieldId, object maxIncrementalFieldValue, CancellationToken cToken = default)
        {
            DataSet dataSet = await _zaldeTecDatabase.DataSets
                .Include(ds => ds.DataSource)
                .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

            if (dataSet == null)
            {
                throw new InvalidOperationException($"Cannot find dataset with id = {dataSetId}");
            }

            DataSetField dataSetField = await _zaldeTecDatabase.DataSetFields.FirstOrDefaultAsync(f => f.Id == fieldId, cToken);
            // The field query has no Include, so the data set loaded above, with its DataSource,
            // is assigned here to supply what the overload checks for.
            dataSetField.DataSet = dataSet;

            return await GetIncrementalStreamedDataAsync(dataSetField, maxIncrementalFieldValue, cToken);
        }

        /// <summary>
        /// Gets the incremental streamed data asynchronous.
        /// </summary>
        /// <param name="dataSet">The data set.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">dataSet</exception>
        /// <exception cref="System.ArgumentNullException">dataSet.DataSource</exception>
        public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder queryBuilder)> GetIncrementalStreamedDataAsync(DataSet dataSet, CancellationToken cToken = default)
        {
            // Both the data set and its data source are required; either one being null throws
            // ArgumentNullException.
            ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));
            ArgumentNullException.ThrowIfNull(dataSet.DataSource);

            var dataSource = dataSet.DataSource;
            // The category check runs before any handler is requested or query is built.
            if (dataSource.Category is not Core.Enums.DataSourceCategory.PostgreSQL)
            {
                throw new NotImplementedException("Incremental load for non DB data sources is not implemented.");
            }

            var handler = _dataHandlersService.GetDatabaseHandler(dataSet, readOnly: true);
            // The transformation SQL comes from the default data warehouse handler with a 300
            // second query timeout. Execution uses the read-only handler obtained for the data
            // set.
            var queryTransformationResultObject = await _dataHandlersService.GetDefaultDataWarehouseHandler().ConstructQueryByTransformationsAsync(dataSet, dataSource, queryTimeout: TimeSpan.FromSeconds(300), cToken);

            QueryBuilder queryBuilder = new(handler)
            {
                FromPart = handler.QuoteIdentifier("TransformationsInnerQuery1h37gf6s5")
            };

            // The CTE name must match the identifier used in FromPart, because the outer query
            // selects from that CTE.
            queryBuilder.AddCte("TransformationsInnerQuery1h37gf6s5", queryTransformationResultObject.Query);

            // Parameters are fetched only when the navigation is null, so the source handed to the
            // handler carries them. An already loaded list, even an empty one, is kept.
            if (dataSource.Parameters == null)
            {
                dataSource.Parameters = await _zaldeTecDatabase.DataSourceParameters.Where(p => p.DataSourceId == dataSource.Id).ToListAsync(cancellationToken: cToken);
            }

            var queryResultStreaming = await handler.GetQueryResultStreamedAsync(dataSource: dataSource, query: queryBuilder.ToString(), connectionString: null, cToken: cToken);

            // The stream is returned with a clone of the builder whose text was executed.
            return (queryResultStreaming, queryBuilder.Clone());
        }

        /// <summary>
        /// Gets the incremental streamed data asynchronous.
        /// </summary>
        /// <param name="dataSetField">The data set field.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// dataSetField
        /// or
        /// dataSetField.DataSet
        /// or
        /// dataSetField.DataSet.DataSource
        /// </exception>
        /// <exception cref="System.NotImplementedException">Incremental load for non DB data sources is not implemented.</exception>
        public async Task<(QueryResultStreaming queryResultStreaming, QueryBuilder queryBuilder)> GetIncrementalStreamedDataAsync(DataSetField dataSetField, object maxIncrementalFieldValue, CancellationToken cToken = default)
        {
            // Checks the field, then its data set, then the data source, each throwing
            // ArgumentNullException when null.
            ArgumentNullException.ThrowIfNull(dataSetField, nameof(dataSetField));
            ArgumentNullException.ThrowIfNull(dataSetField.DataSet);
            ArgumentNullException.ThrowIfNull(dataSetField.DataSet.DataSource);

            var dataSet = dataSetField.DataSet;
            var dataSource = dataSet.DataSource!;

            if (dataSource.Category is not Core.Enums.DataSourceCategory.PostgreSQL)
            {
                throw new NotImplementedException("Incremental load for non DB data sources is not implemented.");
            }

            var handler = _dataHandlersService.GetDatabaseHandler(dataSet, true);
            var queryTransformationResultObject = await _dataHandlersService.GetDefaultDataWarehouseHandler().ConstructQueryByTransformationsAsync(dataSet, dataSource, queryTimeout: TimeSpan.FromSeconds(300), cToken);

            // A null or DBNull maximum means no earlier load is known. The filter then becomes a
            // not-null test on the column, and no parameter is sent.
            bool useEmptyCheck = maxIncrementalFieldValue == null || maxIncrementalFieldValue is DBNull;

            // With a maximum the filter is a strict greater-than against the incMaxParam
            // parameter. For example, a maximum of 100 on an integer column returns rows from 101
            // upward, and rows equal to 100 are not read again.
            string whereCondition = useEmptyCheck ?
                    handler.ExpressionBuilder.IsNotNull(new Expr(handler.QuoteIdentifier(dataSetField.ColumnAlias))) :
                    handler.QuoteIdentifier(dataSetField.ColumnAlias) + " > " + handler.GetParameterString("incMaxParam");

            QueryBuilder queryBuilder = new(handler)
            {
                FromPart = handler.QuoteIdentifier("TransInnerQry1h37gf6s5"),
                WherePart = whereCondition
            };

            // This CTE name must match FromPart above for the outer query to resolve.
            queryBuilder.AddCte("TransInnerQry1h37gf6s5", queryTransformationResultObject.Query);

            if (dataSource.Parameters == null)
            {
                // Same lazy parameter load as the data set overload, done before the query runs.
                dataSource.Parameters = await _zaldeTecDatabase.DataSourceParameters.Where(p => p.DataSourceId == dataSource.Id).ToListAsync(cancellationToken: cToken);
            }

            // The parameter object is always built but is only used when a maximum exists.
            var queryParams = new QueryParameter("incMaxParam", maxIncrementalFieldValue, dataSetField.DataType);
            
            // Both branches run the same query text. Only the filtered form passes the parameter,
            // because only its WHERE clause refers to incMaxParam.
            QueryResultStreaming queryResultStreaming = useEmptyCheck ?
                await handler.GetQueryResultStreamedAsync(dataSource: dataSource, query: queryBuilder.ToString(), connectionString: null, cToken: cToken) :
                await handler.GetQueryResultStreamedAsync(dataSource: dataSource, query: queryBuilder.ToString(), connectionString: null, cToken: cToken, queryParams);

            var resultQueryBuilder = queryBuilder.Clone();
            // The parameter is added to the returned clone only when it was sent, so the builder's
            // parameters match what the executed query used.
            if (!useEmptyCheck)
            {
                resultQueryBuilder.QueryParameters.Add(queryParams);
            }

            return (queryResultStreaming, resultQueryBuilder);
        }
    }
}
