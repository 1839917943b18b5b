/*
 * Builds and runs a meta-information query for an ETL table.
 * GetMetaInformationFromDbOrDefaultAsync loads the table's data source and gets a handler and a
 * transformed base query from the subclass. It then uses DetermineMetaInfoExecutionModeAsync to
 * decide whether the query runs in the data warehouse, wraps the base query with the composer for
 * the requested meta-information type, and streams the result through
 * GetQueryResultStreamingAsync. Subclasses supply only the handler and the base query, and can
 * reuse the shared transformation loader and execution-mode rule while building that query. A
 * missing data source, base query or composed query makes the method return null instead of
 * throwing.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.DataHandlers.MetaInformation
{
    public abstract class AbstractDataBaseMetaInformationHandler : IDataBaseMetaInformationHandler
    {
        /// <summary>
        /// Контекст базы данных
        /// </summary>
        protected readonly ZaldeTecDatabaseContext _dbContext;

        /// <summary>
        /// Сервис DataSource
        /// </summary>
        protected readonly IDataSourceService _dataSourceService;

        /// <summary>
        /// Сервис DataHandlers
        /// </summary>
        protected readonly IDataHandlersService _dataHandlersService;



        /// <summary>
        /// Переопределяемый метод получения запроса с трансформациями
        /// </summary>
        protected abstract Task<QueryBuilder?> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default);

        /// <summary>
        /// Переопределяемый метод получения обработчика базы данных.
        /// </summary>
        protected abstract AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable);

        public AbstractDataBaseMetaInformationHandler(
            ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IDataSourceService dataSourceService)
        {
            _dbContext = dbContext;
            _dataSourceService = dataSourceService;
            _dataHandlersService = dataHandlersService;
        }

        /// <summary>
        /// Метод получения мета информации через БД
        /// </summary>
        /// <param name="etlTable">Сущность таблицы в БД</param>
        /// <param name="cToken">Токен отмены</param>
        public async Task<QueryResultStreaming?> GetMetaInformationFromDbOrDefaultAsync(
            EtlTable etlTable,
            ICollection<EtlTableField> fields,
            MetaInformationType metaInformationType,
            CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(etlTable);
            ArgumentNullException.ThrowIfNull(fields);

            // The source handler is always needed, because it builds the base query even when the
            // final query later runs in the warehouse.
            var sourceHandler = GetDatabaseHandler(etlTable);

            var dataSourceId = EtlHelper.GetDataSourceId(etlTable);
            // Parameters are included because this entity is handed to the handlers to execute on
            // the source. If no row matches the table's data source id, the call ends with null.
            var sourceDs = await _dbContext.DataSources
                .Include(s => s.Parameters)
                .FirstOrDefaultAsync(s => s.Id == dataSourceId, cToken);

            if (sourceDs is null)
                return null;

            // Only the flag is used here. Passing null makes the method load the transformations
            // itself.
            var (executeInDwh, dwhOnlyTableId) = await DetermineMetaInfoExecutionModeAsync(etlTable, sourceDs, null, cToken);

            var baseQuery = await GetBaseQueryOrDefaultAsync(sourceHandler, etlTable, sourceDs, cToken);
            if (baseQuery is null)
                return null;

            // In warehouse mode both the handler and the data source switch to the warehouse, so
            // the composed query is built and run there. Otherwise the table's own source runs it.
            // Example: a table with a join to a non-direct dataset gets the default warehouse
            // handler and the source returned by GetDwhAsync.
            var runHandler = executeInDwh
                ? _dataHandlersService.GetDefaultDataWarehouseHandler()
                : sourceHandler;

            DataSource dataSource;
            if (executeInDwh)
            {
                dataSource = await _dataSourceService.GetDwhAsync(cToken);
            }
            else
            {
                dataSource = sourceDs;
            }

            // The factory picks a composer for metaInformationType that wraps baseQuery over the
            // given fields. When the composer produces no query, the method returns null.
            var queryBuilder = new MetaInformationQueryComposerFactory(runHandler, baseQuery, fields)
                .Create(metaInformationType)
                .ConstructMetaInformationQueryOrDefault();

            if (queryBuilder is null)
                return null;

            var info = await GetQueryResultStreamingAsync(runHandler, dataSource, queryBuilder, cToken);

            return info;
        }

        /// <summary>
        /// Определяет, нужно ли выполнять мета-запросы в DWH.
        /// </summary>
        protected async Task<(bool ExecuteInDwh, int TableId)> DetermineMetaInfoExecutionModeAsync(EtlTable etlTable, DataSource leftDs, List<DataSetTransformationViewModel> transformations = null, CancellationToken ct = new())
        {
            ArgumentNullException.ThrowIfNull(etlTable);
            ArgumentNullException.ThrowIfNull(leftDs);

            // Callers that already hold the transformation list pass it in. Null triggers a load
            // ordered by SortOrder.
            if (transformations is null)
                transformations = await GetDataSetTransformationsAsync(etlTable, ct);

            // This is the index of the first join or union in sort order, and the subclass cuts
            // the list at this index. Example: [filter, filter, join, sort] gives 2.
            var firstDWHTransform = transformations.FindIndex(t =>
                t.TransformationType is
                DataSetTransformationType.join or
                DataSetTransformationType.union);

            // нет трансформаций объединения — всё выполняется на источнике
            if (firstDWHTransform < 0)
                return (false, -1);

            // Collects the distinct target dataset ids of every join and union, dropping entries
            // whose params or TargetDataSetId are null.
            var targetIds = transformations
                .Where(t => t.TransformationType is
                    DataSetTransformationType.join or
                    DataSetTransformationType.union)
                .Select(t => t.TransformationParams?.TargetDataSetId)
                .Where(id => id.HasValue)
                .Select(id => id.Value)
                .Distinct()
                .ToArray();

            // нет target-датасетов — нечего грузить
            if (targetIds.Length == 0)
                return (false, firstDWHTransform);

            // Есть ли target-датасет с источником в DWH или не являющийся прямым
            var allBased = await _dbContext.DataSets
              .Where(ds => targetIds.Contains(ds.Id))
              .AnyAsync(
                 ds => ds.DataSource.Category == DataSourceCategory.DWH
                    || ds.DataSource.Category == DataSourceCategory.File
                    || ds.DataSource.Category == DataSourceCategory.API
                    || !ds.IsDirect
                , ct);

            // The flag is true when at least one target dataset has a DWH, File or API source or
            // is not direct. When it is true, the caller moves the joins to the warehouse. The
            // index is returned even when the flag is false.
            return (allBased, firstDWHTransform);
        }

        /// <summary>
        /// Получает QueryResultStreaming для предоставленного MetaInfoQuery
        /// </summary>
        /// <param name="databaseHandler">Обработчик запросов для БД</param>
        /// <param name="dataSource">DataSource, на котором выполняется запрос</param>
        /// <param name="metaInfoQuery">ReadOnlyQuery для выполнения</param>
        protected virtual async Task<QueryResultStreaming> GetQueryResultStreamingAsync(AbstractDatabaseHandler databaseHandler, DataSource dataSource, ReadOnlyQuery metaInfoQuery, CancellationToken cToken)
        {
            // The query is rendered with ToString and passed as text to the given handler, which
            // runs it against dataSource. The method is virtual, so subclasses can change how
            // execution happens.
            ArgumentNullException.ThrowIfNull(databaseHandler);
            ArgumentNullException.ThrowIfNull(dataSource);
            ArgumentNullException.ThrowIfNull(metaInfoQuery);

            var queryResult = await databaseHandler.GetQueryResultStreamedAsync(
                dataSource, metaInfoQuery.ToString(), cToken: cToken);
            return queryResult;
        }

        /// <summary>
        /// Выполняет запрос на выборку трансформаций
        /// </summary>
        /// <param name="etlTable">Таблица объекта</param>
        /// <param name="cToken">Токен отмены</param>
        protected Task<List<DataSetTransformationViewModel>> GetDataSetTransformationsAsync(
            EtlTable etlTable, CancellationToken cToken)
        {
            // Rows are read without tracking because they are only projected. Enum.Parse converts
            // the stored TransformType name and throws if that name is not a
            // DataSetTransformationType member. The task is returned directly, not awaited here.
            var query = _dbContext.EtlTableTransformations
                .AsNoTracking()
                .Where(x => x.EtlTableId == etlTable.Id)
                .OrderBy(x => x.SortOrder)
                .Select(s => new DataSetTransformationViewModel
                {
                    SortOrder = s.SortOrder,
                    HasError = s.HasError,
                    TransformationType =
                        Enum.Parse<DataSetTransformationType>(s.TransformType),
                    TransformationParams = s.TransformationTyped
                })
                .ToListAsync(cToken);

            return query;
        }
    }
}
