/*
 * Supplies the source handler and the transformation-aware base query for the abstract
 * meta-information handler. The handler comes from the data handlers service for the table. The
 * base query starts from the table's QueryString parameter, is probed once for its columns, and is
 * then passed through the transformations. Depending on what DetermineMetaInfoExecutionModeAsync
 * decides, the transformations run either entirely on the source or are split between the source
 * and the warehouse.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation
{
    /// <summary>
    /// Обработчик получения мета-информации связанной таблицы.
    ///
    /// Базовый запрос таблицы строится с учетом её трансформаций. Если среди трансформаций есть
    /// объединение или слияние датасетов, которые нужно выполнять в DWH, то трансформации до первой такой
    /// выполняются на источнике, результат заливается во временную таблицу DWH, а остальные трансформации
    /// применяются к запросу по этой временной таблице.
    /// </summary>
    public class DataBaseMetaInformationHandler : AbstractDataBaseMetaInformationHandler
    {
        public DataBaseMetaInformationHandler(
            ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IDataSourceService _dataSourceService)
            : base(dbContext, dataHandlersService, _dataSourceService) { }

        /// <inheritdoc />
        protected override async Task<QueryBuilder?> GetBaseQueryOrDefaultAsync(
            AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(databaseHandler);
            ArgumentNullException.ThrowIfNull(dataSource);

            var transformations = await GetDataSetTransformationsAsync(etlTable, cToken);
            // Parameters are loaded into memory and matched case-insensitively. First throws
            // InvalidOperationException if the table has no QueryString parameter.
            var queryString = (await _dbContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken)).First(p =>
                  string.Equals(p.Name, "QueryString", StringComparison.OrdinalIgnoreCase)).Value;
            var baseQuery = new QueryBuilder(databaseHandler, queryString);

            {
                // состояние до трансформаций
                var probeQb = baseQuery.Clone()
                    .AddLimitOffset(1, 0);
                // The probe adds limit 1 offset 0 to a clone, so baseQuery itself stays unlimited.
                // Only the probe's field metadata is read, and the using disposes the result at
                // the end of the block.
                using var probe = await databaseHandler.GetQueryResultStreamedAsync(
                    dataSource, probeQb.ToString(), cToken: cToken);

                // If the probe yields no result, no base query can be built and the abstract
                // handler returns null.
                if (probe is null)
                    return null;

                // These field models describe the columns before any transformation. They are
                // passed to every ConstructQueryByTransformations call, including the warehouse
                // step.
                var fieldsModels = new List<DataSetFieldViewModel>();
                fieldsModels.AddRange(probe.FieldsData.Select(s => new DataSetFieldViewModel
                {
                    ColumnAlias = s.ColumnAlias,
                    ColumnName = s.ColumnName,
                    DataType = s.DataType,
                    FieldType = s.FieldType
                }));
                // The already loaded transformations are passed in, so the rule does not read them
                // again.
                var (executeInDwh, firstDWHTransformIndex) =
                    await DetermineMetaInfoExecutionModeAsync(etlTable, dataSource, transformations, cToken);
                if (executeInDwh == false)
                {
                    //  Выполняем все трансформации на источнике
                    return await databaseHandler.ConstructQueryByTransformations(
                        baseQuery, dataSource, fieldsModels, transformations, cToken: cToken);

                }
                if (firstDWHTransformIndex < 0)
                {
                    //  Все трансформации на удаленном источнике - выполняем целиком
                    return await databaseHandler.ConstructQueryByTransformations(
                        baseQuery, dataSource, fieldsModels, transformations, cToken: cToken);

                }

                // Example: with [filter, filter, join, sort] and index 2, pre holds the two
                // filters and post holds join and sort. With index 0, pre is empty and the
                // untransformed base query is the one loaded.
                var pre = firstDWHTransformIndex == 0
                    ? new List<DataSetTransformationViewModel>()
                    : new List<DataSetTransformationViewModel>(transformations.Take(firstDWHTransformIndex));
                var post = new List<DataSetTransformationViewModel>(transformations.Skip(firstDWHTransformIndex));

                var queryBuilderPre = pre.Count == 0
                    ? baseQuery
                    : await databaseHandler.ConstructQueryByTransformations(
                        baseQuery, dataSource, fieldsModels, pre, cToken: cToken);

                //  1) Заливаем результат временную таблицу предварительно полученного запроса в DWH (только с PRE-трансформациями)
                var dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
                // The load must complete before GetTempTableQuery is called, because the warehouse
                // query reads from the temp table filled here.
                await dwhHandler.LoadDatabaseDataIntoTempTable(etlTable, queryBuilderPre, false, cToken: cToken);
                //  2) Получаем запрос в этой временной таблице для базы DWH
                var dwhBaseQuery = await dwhHandler.GetTempTableQuery(dataSource.Id, cToken: cToken);

                // The writable warehouse source is looked up together with its parameters for the
                // post steps. FirstAsync throws if no data source matches.
                var dwh = await _dbContext.DataSources
                  .Include(s => s.Parameters)
                  .FirstAsync(DatasourceConditionsHelper.IsWritableDwhExpression, cToken);

                // With no post steps, the plain temp-table query is returned. Otherwise the
                // warehouse handler applies the later steps against the warehouse source.
                return post.Count == 0
                    ? dwhBaseQuery
                    : await dwhHandler.ConstructQueryByTransformations(
                        dwhBaseQuery, dwh, fieldsModels, post, cToken: cToken);
            }
        }

        /// <inheritdoc />
        protected override AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable)
        {
            // The cast throws InvalidCastException if the service returns a handler that is not an
            // AbstractDatabaseHandler.
            return (AbstractDatabaseHandler)_dataHandlersService.GetDataHandler(etlTable);
        }
    }
}
