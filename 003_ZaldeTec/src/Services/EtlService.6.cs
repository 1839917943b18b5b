/*
 * Builds one page of filter values for a single column of an ETL dataset, together with a total
 * count for the pager. It first picks where the transformed query runs. File and Folder sources
 * read from a data warehouse temp table. Other sources use their own database handler, unless a
 * join or union needs the warehouse; then the earlier transformations go into a warehouse temp
 * table and the rest are applied there. It then wraps that query in a paged option query and a
 * count query, runs both on the same engine and normalizes date values.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services
{
  /// <summary>
  /// ETL service.
  /// </summary>
  /// <seealso cref="IEtlService" />
  public sealed partial class EtlService : IEtlService
  {
    public async Task<IOperationResult<EtlFilterViewModel>> GetFilterOptionsEtlAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, QueryData filterOptionsQueryData, CancellationToken cToken = default)
		{
			// Create data source and apply query
			ArgumentNullException.ThrowIfNull(dataset, nameof(dataset));
			// These checks sit outside the try block, so a missing dataset or data source is
			// thrown to the caller instead of being returned as an error result.
			ArgumentNullException.ThrowIfNull(dataset.DataSource);
			var etlDataSource = dataset.DataSource;

			try
			{
      // Converting data
			var queryResult = filterOptionsQueryData.ToEtlQueryResult();
			var defaultDataWarehouseHandler = GetDefaultDataWarehouseHandler();

			// When set, the option and count queries later run through the warehouse handler
			// instead of GetQueryResultAsync.
			var useDataWarehouseQuery = false;
			var doLog = false;
      // Only Folder and File sources take the warehouse temp-table path; every other category
      // falls to the else branch.
      switch (etlDataSource.Category)
      {
        case DataSourceCategory.Folder:
        case DataSourceCategory.File:
				doLog = true;
          break;
      }

			IDatabaseSource dataSource;
			QueryBuilder baseQueryBuilder;
			QueryData queryData;
			if (doLog)
			{
				dataSource = defaultDataWarehouseHandler;
				// A Folder source passes the dataset id to the temp-table lookup, while a File
				// source passes null.
				int? temporaryHeadingId = null;
				if (etlDataSource.Category == DataSourceCategory.Folder)
				{
					if (dataset == null)
					{
						throw new ArgumentNullException("Cannot get filter values for Folder datasource category when dataset is null");
					}
					temporaryHeadingId = dataset.Id;
				}
				var query = await defaultDataWarehouseHandler.GetTempTableQuery(etlDataSource.Id, temporaryHeadingId, orderBy: false, cToken: cToken);
				// Two temp-table queries are fetched: the ordered one is tried first, and if
				// building transformations on it throws, the unordered one is used instead.
				var fullQuery = await defaultDataWarehouseHandler.GetTempTableQuery(etlDataSource.Id, temporaryHeadingId, orderBy: true, cToken: cToken);
				var dwhConnectionString = defaultDataWarehouseHandler.GetDataWarehouseConnectionString();

				try
				{
					var baseQueryBuilder1 = await defaultDataWarehouseHandler.ConstructQueryByTransformations(fullQuery, etlDataSource, queryResult.Fields.ToList(), filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, dwhConnectionString, needCheck: true, cToken: cToken);
					baseQueryBuilder = baseQueryBuilder1;
				}
				catch
				{
					baseQueryBuilder = await defaultDataWarehouseHandler.ConstructQueryByTransformations(query, etlDataSource, queryResult.Fields.ToList(), filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, dwhConnectionString, needCheck: true, cToken: cToken);
				}
				
				// The fields of this result replace queryResult later, so the column lookup sees
				// the fields as they are after the transformations.
				var resultOfFilterValues = await _queryDataService.GetQueryResultAsync(dataset, baseQueryBuilder, 100, cToken: cToken);
				queryData = resultOfFilterValues.QueryData;
			}
			else
			{
        dataSource = _dataHandlersService.GetEtlDatabaseSourceHandler(etlDataSource);
        // Collects the join and union steps so the helper can decide whether any target dataset
        // forces execution in the warehouse.
        var dwhJoinUnionTransformations = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Where(w => w.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union).ToArray();
        var joinUnionDataSetIds = dwhJoinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId.Value)
          .ToArray();
        var allMentionedDataSets = await _db.DataSets.Where(w => joinUnionDataSetIds.Contains(w.Id)).Include(i => i.DataSource).ToArrayAsync(cToken);
        var firstDwhJoinUnionDataSet = JoinUnionCompatibilityHelper.GetFirstDataSetRequiringDataWarehouse(dataset.IsDirect, dwhJoinUnionTransformations, allMentionedDataSets);
        if (firstDwhJoinUnionDataSet != null)
        {
          var joinUnionTransformation = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.First(f => f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);
          // The index of the first such join or union splits the list. For example, with [filter,
          // rename, join X, sort] and join X at index 2, Take(2) runs filter and rename as
          // prerequisites, and Skip(2) applies join and sort on the refreshed temp table.
          var firstDwhJoinUnionIndex = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.IndexOf(joinUnionTransformation);
          var dwhFields = queryResult.Fields.ToList();
          var prereqTransformations = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Take(firstDwhJoinUnionIndex).ToList();
          var query = await defaultDataWarehouseHandler.GetTempTableQuery(etlDataSource.Id, null, orderBy: true, true, cToken);
          var dwhConnectionString = defaultDataWarehouseHandler.GetDataWarehouseConnectionString();
          // The builder returned here is not kept; a fresh temp-table query is fetched next, and
          // the remaining transformations are built on it.
          await defaultDataWarehouseHandler.ConstructQueryByTransformations(query, etlDataSource, dwhFields, prereqTransformations, dwhConnectionString, needCheck: false, cToken: cToken);
          var fullQuery = await defaultDataWarehouseHandler.GetTempTableQuery(etlDataSource.Id, null, orderBy: true, true, cToken);
          var remainingTransformations = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Skip(firstDwhJoinUnionIndex).ToList();
          var internalEtlBaseQueryBuilder = await defaultDataWarehouseHandler.ConstructQueryByTransformations(fullQuery, etlDataSource, dwhFields, remainingTransformations, dwhConnectionString, needCheck: true, cToken: cToken);
          baseQueryBuilder = internalEtlBaseQueryBuilder;
          var dwhResult = await defaultDataWarehouseHandler.GetDataWarehouseQueryResult(baseQueryBuilder, 100, cToken: cToken);
          queryData = dwhResult.QueryData;
          dataSource = defaultDataWarehouseHandler;
          useDataWarehouseQuery = true;
        }
        else
        {
          // On the non-warehouse path, the client-supplied query string is the base that the
          // transformations are layered onto.
          var queryBuilder = new QueryBuilder(dataSource, filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString);
          var query1 = await dataSource.ConstructQueryByTransformations(queryBuilder, etlDataSource, queryResult.Fields.ToList(), filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, needCheck: true, cToken: cToken);
          baseQueryBuilder = query1;
          var etlResult = await GetQueryResultAsync(dataset, baseQueryBuilder, 100, cToken: cToken);
          queryData = etlResult.QueryData;
        }
      }

      // Rebuilt from the transformed result, so renamed or added columns can be matched by alias.
      queryResult = queryData.ToEtlQueryResult();

      // Getting column alias
      var column = queryResult.Fields.FirstOrDefault(w => w.ColumnAlias == filterOptionsEtlPaginator.FilterOptionsEtlInput.ColumnAlias);
      var columnName = filterOptionsEtlPaginator.FilterOptionsEtlInput.ColumnAlias;
      if (filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations != null && filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Count > 0)
      {
        // Renames are followed in order against the running name. For example, a→b then b→c turns
        // columnName "a" into "b" and then "c"; a rename of an unrelated column leaves it
        // unchanged.
        foreach (var transformation in filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations)
        {
          if (transformation.TransformationType is DataSetTransformationType.rename && transformation.TransformationParams.ColumnName == columnName)
          {
            columnName = transformation.TransformationParams.NewName;
          }
        }
      }

      // Receive the filter options
      var filterOptionsQueryString = dataSource.GetFilterOptionsEtlQueryString(filterOptionsEtlPaginator.Pager.CountOnPage, filterOptionsEtlPaginator.Pager.CountOnPage * (filterOptionsEtlPaginator.Pager.CurrentPage - 1), filterOptionsEtlPaginator.SearchText, columnName, baseQueryBuilder.ToString(), column, countQuery: false);
      // The same arguments with countQuery set produce the query whose single value is the total
      // used for Count.
      var filterOptionsQueryStringLog = dataSource.GetFilterOptionsEtlQueryString(filterOptionsEtlPaginator.Pager.CountOnPage, filterOptionsEtlPaginator.Pager.CountOnPage * (filterOptionsEtlPaginator.Pager.CurrentPage - 1), filterOptionsEtlPaginator.SearchText, columnName, baseQueryBuilder.ToString(), column, countQuery: true);
      QueryData queryDataCount = null;
      QueryData queryDataOptions;
      // Both queries must run on the engine that produced baseQueryBuilder, because its SQL is
      // embedded in them.
      if (useDataWarehouseQuery)
			{
				// Get queryData with fields
				var queryOptionsResult = await defaultDataWarehouseHandler.GetDataWarehouseQueryResult(new QueryBuilder(defaultDataWarehouseHandler, filterOptionsQueryString), null, cToken: cToken);
				queryDataOptions = queryOptionsResult.QueryData;
				var queryCountResult = await defaultDataWarehouseHandler.GetDataWarehouseQueryResult(new QueryBuilder(defaultDataWarehouseHandler, filterOptionsQueryStringLog), null, cToken: cToken);
				queryDataCount = queryCountResult.QueryData;
			}
			else
			{
				queryDataOptions = (await GetQueryResultAsync(dataset, filterOptionsQueryString, cToken: cToken)).QueryData;
				queryDataCount = (await GetQueryResultAsync(dataset, filterOptionsQueryStringLog, cToken: cToken)).QueryData;
			}
			
			// Get all values from first column
			var columnIndex = etlDataSource.Category == DataSourceCategory.File ? queryDataOptions.FieldData.FindIndex(w => w.ColumnAlias == filterOptionsEtlPaginator.FilterOptionsEtlInput.ColumnAlias) : 0;
			var resultsList = queryDataOptions.QueryResult.Values.Select(s => s[columnIndex]).ToArray();
			// when the type is date format it differently
			if (column.DataType == DataSetFieldDataType.Date)
			{
				// Values that do not parse are dropped, and the rest lose their time part, so Data
				// can hold fewer entries than Count reports.
				resultsList = resultsList.Where(s => DateTime.TryParse(s, out _)).Select(s => DateTime.Parse(s)).Select(s => s.ToString("yyyy-MM-dd")).ToArray();
			}
			else
			{
				// when the type is datetime
				if (column.DataType is DataSetFieldDataType.DateTime)
				{
					// The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss form; unparseable
					// values are again dropped.
					resultsList = resultsList.Where(s => DateTime.TryParse(s, out _)).Select(s => DateTime.Parse(s)).Select(s => s.ToString("s")).ToArray();
				}
			}

      // Count reads the first cell of the first row of the count query; an empty result makes
      // First() throw into the catch.
      var result = OperationResult.Success(new EtlFilterViewModel
      {
        Data = resultsList,
        QueryString = filterOptionsQueryString,
        Count = Convert.ToInt32(queryDataCount.QueryResult.Values.First()[0])
      });

			return result;
			}
			catch (Exception ex)
			{
				// Every exception raised after the initial null checks, including one from the
				// fallback query build, is returned as an error result instead of propagating.
				return OperationResult.Error<EtlFilterViewModel>(ex);
			}
		}
  }
}
