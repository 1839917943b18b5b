/*
 * Builds the base query for an ETL table read from a source database. It takes the table's stored
 * QueryString and probes it for one row to learn its columns. It then applies the table's
 * transformations either entirely at the source or, when joins need the warehouse, splits them at
 * the first JOIN or MERGE. Steps before that point run at the source, their result is loaded into
 * a warehouse temp table, and the remaining steps are applied on top of the temp table query.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Constants;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using System;
using static ZaldeTec.Constants.DataTypeConstants;
using static ZaldeTec.Constants.Strings;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation;

public class DataBaseMetaInformationHandler : AbstractDataBaseMetaInformationHandler
{

    public DataBaseMetaInformationHandler(ZaldeTecDatabaseContext dbContext,
                                          IDataHandlersService dataHandlersService, IDataSourceService _dataSourceService) : base(dbContext, dataHandlersService, _dataSourceService) { }

    protected override async Task<QueryBuilder?> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default)
    {

        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));

        var transformations = await GetDataSetTransformationsAsync(etlTable, cToken);

        // Parameters are loaded for the table and then matched by name ignoring case; First throws
        // if no QueryString parameter exists.
        var queryParam = (await _dbContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id)
                                                             .ToListAsync(cToken))
                                                             .First(p => string.Equals(p.Name, "QueryString", StringComparison.OrdinalIgnoreCase));

        var baseQuery = new QueryBuilder(databaseHandler, queryParam.Value);
        // The clone with limit 1 and offset 0 leaves baseQuery untouched while fetching just
        // enough to read column metadata. A null stream makes the method return null.
        var probeQuery = baseQuery.Clone().AddLimitOffset(1, 0, false);

        using var probe = await databaseHandler.GetQueryResultStreamedAsync(dataSource, probeQuery.ToString(), default, cToken);

        if (probe == null)
        {
            return null;
        }
        var fieldsModels = new List<DataSetFieldViewModel>();
        fieldsModels.AddRange(probe.FieldsData
                                   .Select(s => new DataSetFieldViewModel()
                                   {
                                       ColumnAlias = s.ColumnAlias,
                                       ColumnName = s.ColumnName,
                                       DataType = s.DataType,
                                       FieldType = s.FieldType
                                   }));

        // The transformations already loaded are passed in, so the helper does not query them
        // again.
        var (executeInDwh, precalcCount) = await DetermineMetaInfoExecutionModeAsync(etlTable, dataSource, transformations, cToken);

        if (!executeInDwh)
        {
            return await databaseHandler.ConstructQueryByTransformations(baseQuery, dataSource, fieldsModels, transformations, null, false, cToken);
        }

        if (precalcCount < 0)
        {
            return await databaseHandler.ConstructQueryByTransformations(baseQuery, dataSource, fieldsModels, transformations, null, false, cToken);
        }

        // precalcCount splits the list. With five transformations and the first join at index 2,
        // pre holds the first two and post holds the last three, starting with the join.
        List<DataSetTransformationViewModel> pre;
        if (precalcCount == 0)
        {
            pre = new List<DataSetTransformationViewModel>();
        }
        else
        {
            pre = new List<DataSetTransformationViewModel>();
            pre.AddRange(transformations.Take(precalcCount));
        }
        var post = new List<DataSetTransformationViewModel>();
        post.AddRange(transformations.Skip(precalcCount));

        var baseQueryToDwh = pre.Count == 0
                             ? baseQuery
                             : await databaseHandler.ConstructQueryByTransformations(baseQuery, dataSource, fieldsModels, pre, null, false, cToken);

        var dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();

        // The source-side result is copied into a warehouse temp table for this ETL table. The
        // next call returns a query over that temp table, keyed by the source data source id.
        await dwhHandler.LoadDatabaseDataIntoTempTable(etlTable, baseQueryToDwh, false, null, cToken);

        var dwhBaseQuery = await dwhHandler.GetTempTableQuery(dataSource.Id, null, true, false, cToken);

        // FirstAsync throws when no data source matches the writable-warehouse condition. The post
        // transformations are constructed against that data source.
        var writableDwh = await _dbContext.DataSources
                                          .Include(s => s.Parameters)
                                          .FirstAsync(DatasourceConditionsHelper.IsWritableDwhExpression, cToken);


        return post.Count == 0
            ? dwhBaseQuery
            : await dwhHandler.ConstructQueryByTransformations(dwhBaseQuery, writableDwh, fieldsModels, post, null, false, cToken);

    }

    /// <summary>
    /// The cast throws if the handler returned for the table is not an AbstractDatabaseHandler.
    /// </summary>
    protected override AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable) => (AbstractDatabaseHandler)_dataHandlersService.GetDataHandler(etlTable);

}
