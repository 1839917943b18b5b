/*
 * Builds one page of filter-option values for a single column of an ETL dataset, plus a total
 * count, by wrapping the dataset's transformed query in a filter-options query. The data source
 * category picks where that query runs. File, HTTP and folder sources are read from data-warehouse
 * temp tables. Other sources use their own handler, unless a join or union targets a non-direct
 * dataset, which moves the work to the warehouse. The column alias is then carried through rename
 * and Unity transformations, the page and count queries run on the chosen source, and date values
 * are reformatted as strings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Resources;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DataHandlers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.QueryBuilders;
using NLog;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    /// <summary>
    /// The pager's CurrentPage is treated as 1-based when computing the skip, so page 3 with 20 per
    /// page skips 40 rows.
    /// </summary>
    public async Task<IOperationResult<EtlFilterViewModel>> GetFilterOptionsEtl(DataSet? dataset, DataSetFilterOptionsEtlPaginatorViewModel filterOptionsEtlPaginator, CancellationToken cToken)
    {
        // These checks sit outside the try block, so a null dataset or data source throws to the
        // caller instead of becoming an error result.
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(dataset.DataSource);

        var startDataSource = dataset.DataSource;

        try
        {
            // The field list comes from the QueryData supplied in the request, not from a fresh
            // query, and is handed to every ConstructQueryByTransformations call below.
            QueryData fieldsQueryData = filterOptionsEtlPaginator.FilterOptionsEtlInput.FilterOptionsEtlQueryData;

            EtlQueryResultViewModel datasetEtlViewModel = fieldsQueryData.ToEtlQueryResult();

            IDatabaseSource destinationDbHandler = GetDefaultDataWarehouseHandler();

            IDatabaseSource databaseSource;

            QueryBuilder constructedQueryByTransformations;

            QueryData? queryData;

            // Set only when the join/union branch moves the query into the data warehouse; it
            // later routes the page and count queries through the warehouse handler.
            bool isDwhTempTableQuery = false;

            // For these categories the warehouse handler is both the query source and the
            // generator of the filter-options query text.
            if (startDataSource.Category is DataSourceCategory.File or DataSourceCategory.Http or DataSourceCategory.Folder)
            {
                databaseSource = destinationDbHandler;

                int? folderDatasetId = null;

                // Only folder sources pass the dataset id to GetTempTableQuery; other categories
                // in this branch pass null.
                if (startDataSource.Category is DataSourceCategory.Folder)
                {
                    if (dataset is null)
                        throw new ArgumentNullException(
                            "Cannot get filter values for Folder datasource category when dataset is null");

                    folderDatasetId = dataset.Id;
                }

                // Two temp-table queries are prepared that differ only in the third argument; the
                // one built with true is tried first and this one is the fallback.
                QueryBuilder queryBuilder =
                    await destinationDbHandler.GetTempTableQuery(startDataSource.Id, folderDatasetId, false, false, cToken);

                QueryBuilder singleTableQueryBuilder =
                    await destinationDbHandler.GetTempTableQuery(startDataSource.Id, folderDatasetId, true, false, cToken);


                string? databaseSourceConnectionString = databaseSource.GetDataWarehouseConnectionString();

                // Any exception from building on the first query triggers a retry on queryBuilder;
                // an exception from the retry reaches the outer catch.
                try
                {
                    constructedQueryByTransformations = await destinationDbHandler.ConstructQueryByTransformations(
                        singleTableQueryBuilder,
                        startDataSource,
                        datasetEtlViewModel.Fields.ToList(),
                        filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, databaseSourceConnectionString,
                        true, cToken);
                }
                catch
                {
                    constructedQueryByTransformations = await destinationDbHandler.ConstructQueryByTransformations(
                        queryBuilder,
                        startDataSource,
                        datasetEtlViewModel.Fields.ToList(),
                        filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, databaseSourceConnectionString,
                        true, cToken);
                }

                // The sample query is capped at 100 rows; its result feeds only the sort column
                // lookup further down.
                queryData = (await _queryDataService.GetQueryResultAsync(dataset, constructedQueryByTransformations, 100,
                    cancellationToken: cToken)).QueryData;
            }
            else
            {
                databaseSource = _dataHandlersService.GetEtlDatabaseSourceHandler(startDataSource);

                // Join and union transformations are checked because a target dataset whose
                // IsDirect is false switches the whole query to the data warehouse handler.
                var joinUnionTransformations = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations
                    .Where(w => w.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union);

                // Maps each target dataset id to the SortOrder of its first join/union
                // transformation; grouping first keeps ToDictionary from throwing when two
                // transformations target the same dataset.
                var joinUnionTransformationsOrder = joinUnionTransformations
                    .GroupBy(g => g.TransformationParams.TargetDataSetId)
                    .Select(s => s.First())
                    .ToDictionary(k => k.TransformationParams.TargetDataSetId, v => v.SortOrder);

                // The null-forgiving operator assumes every join/union transformation carries a
                // TargetDataSetId.
                var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId!.Value)
                    .ToArray();

                DataSet[] joinUnionDataSets = await _db.DataSets
                    .Where(w => joinUnionDataSetIds.Contains(w.Id) && !w.IsDirect)
                    .ToArrayAsync(cancellationToken: cToken);

                // Picks the non-direct target with the lowest SortOrder, so with SortOrders 3 and
                // 1 the dataset at 1 wins; the result is null when no join/union target is
                // non-direct.
                DataSet? firstDwhJoinUnionDataSet = joinUnionDataSets.MinBy(m => joinUnionTransformationsOrder[m.Id]);

                if (firstDwhJoinUnionDataSet != null)
                {
                    // The position in the request's list, not SortOrder, decides the split:
                    // transformations before this index go into the first pass and the rest into
                    // the second.
                    var firstDwhTransformation = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.First(w => w.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);

                    var firstDwhJoinUnionTransformationIndex = filterOptionsEtlPaginator.FilterOptionsEtlInput
                        .Transformations.IndexOf(firstDwhTransformation);

                    var fields = datasetEtlViewModel.Fields.ToList();

                    var transformations = filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations
                        .Take(firstDwhJoinUnionTransformationIndex).ToList();

                    QueryBuilder sqliteQueryBuilder =
                        await destinationDbHandler.GetTempTableQuery(startDataSource.Id, default, true, true, cToken);

                    string? databaseSourceConnectionString = destinationDbHandler.GetDataWarehouseConnectionString();

                    // The builder this call returns is discarded; the second pass starts again
                    // from a fresh temp-table query.
                    await destinationDbHandler.ConstructQueryByTransformations(
                        sqliteQueryBuilder,
                        startDataSource,
                        fields,
                        transformations,
                        databaseSourceConnectionString,
                        false, cToken);

                    // A new temp-table query of the same kind receives the remaining
                    // transformations, starting at the first warehouse join/union.
                    var singleTableQueryBuilder2 =
                        await destinationDbHandler.GetTempTableQuery(startDataSource.Id, default, true, true, cToken);

                    var remainingConstructedTransformationsMethodQueryBuilder = destinationDbHandler
                        .ConstructQueryByTransformations(singleTableQueryBuilder2, startDataSource,
                            fields,
                            filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Skip(firstDwhJoinUnionTransformationIndex).ToList(), databaseSourceConnectionString, true, cToken);

                    constructedQueryByTransformations = await remainingConstructedTransformationsMethodQueryBuilder;

                    queryData = (await destinationDbHandler.GetDataWarehouseQueryResult(
                        constructedQueryByTransformations, 100, cancellationToken: cToken)).QueryData;

                    // From here the filter-options query text is generated by the warehouse
                    // handler, matching where the queries will run.
                    databaseSource = destinationDbHandler;

                    isDwhTempTableQuery = true;
                }
                else
                {
                    // With no warehouse join/union, the request's raw query string becomes the
                    // base, and the source's own handler applies the transformations without a
                    // connection string.
                    var baseQueryBuilder = new QueryBuilder(databaseSource,
                        filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString);

                    constructedQueryByTransformations = await databaseSource.ConstructQueryByTransformations(
                        baseQueryBuilder,
                        startDataSource,
                        datasetEtlViewModel.Fields.ToList(),
                        filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations, null, true, cToken);

                    queryData = (await GetQueryResultAsync(dataset, constructedQueryByTransformations, 100,
                        cancellationToken: cToken)).QueryData;
                }
            }

            EtlQueryResultViewModel etlQueryResult = queryData.ToEtlQueryResult();

            // The sort field is looked up in the sample result; it is null when no field name
            // matches SortByColumnName, and the date handling below reads its DataType.
            DataSetFieldViewModel? sortColumnField =
                etlQueryResult.Fields.FirstOrDefault(w => w.Name == filterOptionsEtlPaginator.FilterOptionsEtlInput.SortByColumnName);

            string columnAlias = filterOptionsEtlPaginator.FilterOptionsEtlInput.ColumnAlias;

            // Transformations are walked in list order so chained renames carry through: with
            // renames a→b then b→c, an alias of a ends as c.
            if (filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations is not null && filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations.Any())
            {
                foreach (DataSetTransformationViewModel transformation in filterOptionsEtlPaginator.FilterOptionsEtlInput.Transformations)
                {
                    if (transformation.TransformationType is DataSetTransformationType.rename or DataSetTransformationType.Unity)
                    {
                        if (transformation.TransformationParams.ColumnName == columnAlias)
                        {
                            columnAlias = transformation.TransformationParams.NewName!;
                        }
                    }
                }
            }

            // Both query strings are built from the same arguments, and the count variant only
            // adds isCountQuery; paging values are passed to both.
            string queryString = databaseSource
                .GetFilterOptionsEtlQueryString(take: filterOptionsEtlPaginator.Pager.CountOnPage,
                    skip: filterOptionsEtlPaginator.Pager.CountOnPage * (filterOptionsEtlPaginator.Pager.CurrentPage - 1),
                    columnAlias: columnAlias,
                    selectstatement: constructedQueryByTransformations.ToString(),
                    orderByColumn: sortColumnField, filterSearch: filterOptionsEtlPaginator.SearchText);

            string queryStringCount = databaseSource
                .GetFilterOptionsEtlQueryString(take: filterOptionsEtlPaginator.Pager.CountOnPage,
                    skip: filterOptionsEtlPaginator.Pager.CountOnPage * (filterOptionsEtlPaginator.Pager.CurrentPage - 1),
                    columnAlias: columnAlias,
                    selectstatement: constructedQueryByTransformations.ToString(),
                    orderByColumn: sortColumnField, filterSearch: filterOptionsEtlPaginator.SearchText,
                    isCountQuery: true);

            QueryData? queryDataCount = null;
            
            QueryData queryDataFilterOptions;
            
            // Warehouse-based queries go straight to the warehouse handler, and everything else
            // goes through GetQueryResultAsync with the dataset; in both cases the two queries are
            // awaited one after the other.
            if (isDwhTempTableQuery)
            {
                var queryDataFilterOptionsTask =await destinationDbHandler.GetDataWarehouseQueryResult(
                    new QueryBuilder(destinationDbHandler, queryString),cancellationToken:cToken);

                var queryDataCountTask =await destinationDbHandler.GetDataWarehouseQueryResult(
                    new QueryBuilder(destinationDbHandler, queryStringCount),cancellationToken:cToken);

                queryDataFilterOptions = queryDataFilterOptionsTask.QueryData;
                queryDataCount = queryDataCountTask.QueryData;
            }
            else
            {
                var queryDataFilterOptionsTask = await GetQueryResultAsync(dataset,queryString,cancellationToken:cToken);
                
                var queryDataCountTask =await GetQueryResultAsync(dataset, queryStringCount,cancellationToken:cToken);
                
                queryDataFilterOptions = queryDataFilterOptionsTask.QueryData;
                queryDataCount = queryDataCountTask.QueryData;
            }

            // For file sources the value column is found by the request's original ColumnAlias,
            // not the renamed alias, and FindIndex yields -1 when no name matches; every other
            // category reads the first column.
            int columnIndex = startDataSource.Category == DataSourceCategory.File
                ? queryDataFilterOptions.FieldData!
                    .FindIndex(w => w.Name == filterOptionsEtlPaginator.FilterOptionsEtlInput.ColumnAlias)
                : 0;

            var filterValues = queryDataFilterOptions.QueryResult!.Values.Select(s => s[columnIndex]).ToArray();

            // For date fields, values that fail DateTime.TryParse are dropped and the rest are
            // rewritten as yyyy-MM-dd, so the returned list can be shorter than the page.
            if (sortColumnField!.DataType is DataSetFieldDataType.Date)
            {
                filterValues = filterValues
                    .Where(w => DateTime.TryParse(w, out _))
                    .Select(s => DateTime.Parse(s))
                    .Select(s => s.ToString("yyyy-MM-dd")).ToArray();
            }
            else if (sortColumnField.DataType is DataSetFieldDataType.DateTime or DataSetFieldDataType.DateTimeWithOffset)
            {
                filterValues = filterValues
                    .Where(w => DateTime.TryParse(w, out _))
                    .Select(s => DateTime.Parse(s))
                    .Select(s => s.ToString("s")).ToArray();
            }

            // Count is read from the first column of the first row of the count result; the
            // returned QueryString is the page query, not the count query.
            var etlFilterViewModel = OperationResult.Success(new EtlFilterViewModel
            {
                Data = filterValues,
                QueryString = queryString,
                Count = Convert.ToInt32(queryDataCount.QueryResult!.Values.First()[0])
            });

            return etlFilterViewModel;
        }
        catch (Exception e)
        {
            // Exceptions from any step inside the try, including the fallback build and query
            // execution, come back as an error result instead of being thrown.
            return OperationResult.Error<EtlFilterViewModel>(e);
        }
    }
}
