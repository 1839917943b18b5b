/*
 * Declares the contract for working with data sets and data sources: resolving handler objects,
 * running a query against a data set, fetching filter values, starting transfers, reading load
 * history and schema trees, and creating or reading schedulers. Every asynchronous member takes an
 * optional CancellationToken that defaults to none.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services.Interfaces;

public interface IEtlService
{
   public IDataWarehouse GetDefaultDataWarehouseHandler();

   public IDataSource GetDataSourceHandler(DataSource dataSource);

   /// <summary>
   /// Both overloads run a query against a data set, one taking the query as text and one as a
   /// QueryBuilder. Both default maxRows to 100 and noCache to false, and maxRows is nullable, so a
   /// caller may pass null instead of a row count.
   /// </summary>
   Task<QueryResult> GetQueryResultAsync(DataSet dataset, string query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default);

   Task<QueryResult> GetQueryResultAsync(DataSet dataset, QueryBuilder query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default);

   Task<IOperationResult<EtlFilterViewModel>> GetFolderFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default);

   Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default);

   /// <summary>
   /// The incremental variant is keyed by a context string, while StartEtlTransfer takes a numeric
   /// data set id. Both default startFromCrone to false.
   /// </summary>
   Task StartIncrementalEtlTransferAsync(string context, string userId, bool startFromCrone = false, CancellationToken cToken = default);

   Task StartEtlTransfer(int dataSetId, string userid, bool startFromCrone = false, CancellationToken cToken = default);

   Task<List<DataSetEtlLoadHistoryViewModel>> GetDataSetEtlLoadHistory(int id, CancellationToken cToken = default);

   Task<List<DataSourceSchemaTreeViewModel>> GetSchemaTreeAsync(int dataSourceId, CancellationToken cToken = default);

   Task<IOperationResult> CreateOrChangeEtlSchedulerAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default);
   
   Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlSchedulerAsync(int etlTableId, CancellationToken cToken = default);
   
   Task<IOperationResult<PagedList<TextualDataSetTransformationsViewModel>>> GetTextualDatasetsTransformationsAsync(TextualDatasetsTransformationsRequest request, CancellationToken cToken = default);
}
