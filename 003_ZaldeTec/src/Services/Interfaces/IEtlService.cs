/*
 * Declares ETL operations over data sets: handler lookup, running a query given as text or as a
 * QueryBuilder, paged filter values for folders and fields, full or incremental transfer starts,
 * load history, scheduler settings per ETL table and paged textual transformations.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services.Interfaces;

public interface IEtlService
{
    IDataWarehouse GetDefaultDataWarehouseHandler();
    IDataSource GetDataSourceHandler(DataSource dataSource);
    
    /// <summary>
    /// maxRows is nullable and defaults to 100, and noCache defaults to false; the QueryBuilder
    /// overload below takes the same options.
    /// </summary>
    Task<QueryResult> GetQueryResultAsync(
        DataSet dataset,
        string query,
        int? maxRows = 100,
        bool noCache = false,
        CancellationToken cToken = default);

    Task<QueryResult> GetQueryResultAsync(
        DataSet dataset,
        QueryBuilder query,
        int? maxRows = 100,
        bool noCache = false,
        CancellationToken cToken = default);
    
    
    Task<IOperationResult<EtlFilterViewModel>> GetFolderFilterValuesAsync(
        DataSet dataset,
        FilterOptionsEtlPaginator filterOptionsEtlPaginator,
        CancellationToken cToken = default);

    Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(
        DataSet dataset,
        FilterOptionsEtlPaginator filterOptionsEtlPaginator,
        CancellationToken cToken = default);

    /// <summary>
    /// Incremental start is keyed by a string context, not a data set id; startFromCrone defaults
    /// to false in all three start methods.
    /// </summary>
    Task StartIncrementalEtlTransferAsync(string context, string userId, bool startFromCrone = false, CancellationToken cToken = default);
    Task StartEtlTransferAsync(int dataSetId, string userId, bool startFromCrone = false, CancellationToken cToken = default);
    /// <summary>
    /// Same parameters as StartEtlTransferAsync but without the Async suffix; both return Task.
    /// </summary>
    Task StartEtlTransfer(int dataSetId, string userId, bool startFromCrone = false, CancellationToken cToken = default);
    
    /// <summary>
    /// Returns a plain list for an int id, not an operation result.
    /// </summary>
    Task<List<DataSetEtlLoadHistoryViewModel>> GetDataSetEtlLoadHistory(int id, CancellationToken cToken = default);

    /// <summary>
    /// Создает или изменяет расписание выполнения ETL-процессов для указанной таблицы данных
    /// </summary>
    /// <param name="inputModel">Параметры расписания</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    Task<IOperationResult> CreateOrChangeEtlSchedulerAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default);

    /// <summary>
    /// Получает настройки расписания ETL для указанной таблицы данных
    /// </summary>
    /// <param name="etlTableId">Идентификатор таблицы</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Результат с моделью расписания</returns>
    Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlSchedulerAsync(int etlTableId, CancellationToken cToken = default);
    
    /// <summary>
    /// The paged result uses the fully qualified Core.Query.PagedList type inside an operation
    /// result.
    /// </summary>
    Task<IOperationResult<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>> GetTextualDatasetsTransformationsAsync(TextualDatasetsTransformationsRequest request, CancellationToken cToken = default);
}
