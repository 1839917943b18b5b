using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Queries against a data source default to direct mode and require maxRows, while queries against
/// an ETL table default to at most 100 rows. PrepareDashboardItemResultAsync takes both dataConfigs
/// and flatDataConfigs; its param comment says typeProperties were removed from the flat ones.
/// GetIsEnabledValuesAsync instead takes flat configs whose values are TypeProperties, so the two
/// dictionaries are not interchangeable.
/// </summary>
public interface IQueryDataService
{
   /// <summary>
   /// Получает результат запроса / формулы к подключенному источнику данных
   /// </summary>
   Task<QueryResult> GetDataSourceQueryResultAsync(DataSource dataSource, QueryBuilder query, int? maxRows, bool isDirectMode = true, bool noCache = false, CancellationToken cToken = default);

   /// <summary>
   /// Get etl query result
   /// </summary>
   Task<QueryResult> GetEtlQueryResultAsync(EtlTable etlTable, string queryString, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default);

   /// <summary>
   /// This is the only overload with the etl flag, which defaults to false. Like the others, it
   /// caps results at 100 rows unless maxRows says otherwise.
   /// </summary>
   Task<QueryResult> GetQueryResultAsync(EtlTable etlTable, QueryBuilder query, int? maxRows = 100, bool noCache = false, bool etl = false, CancellationToken cToken = default);

   /// <summary>
   /// Определяет и получает массив (distinct) значений поля по полю поля
   /// </summary>
   /// <param name="sortConfig">
   /// Более эстетичная форма получения сортировки
   /// </param>
   /// <param name="trimStringValues">
   /// Возможность обресать строковые значения, новых данных или нет (true / false)
   /// </param>
   Task<string[]> GetDistinctTableValuesByFieldIdAsync(
      int fieldId,
      int applicationId,
      List<DataFilterGroup> rlsFilters,
      int limit,
      int offset,
      IEnumerable<DataConfigItem> sortConfig = null,
      bool trimStringValues = false,
      CancellationToken cToken = default);

   /// <summary>
   /// This overload takes only a field id and returns plain values. The paged overload below also
   /// needs the application, the current and original filter groups, and rlsFilters.
   /// </summary>
   Task<string[]> GetDistinctTableValuesByFieldId(int fieldId, CancellationToken cToken = default);

   /// <summary>
   /// Unlike the other distinct-value methods, this one wraps its values and count in an operation
   /// result. dataFilters and origDataFilters are separate lists of the same type, so argument
   /// order matters.
   /// </summary>
   Task<IOperationResult<FilterResultWithCount>> GetDistinctTableValuesByFieldId(int applicationId, FilterOptionsInputPaginator filterOptionsInputPaginator, List<DataFilterGroup> dataFilters, List<DataFilterGroup> origDataFilters, List<DataFilterGroup> rlsFilters, CancellationToken cToken = default);

   /// <summary>
   /// checkedValues is a list of strings matched against the field's values. rlsFilters is passed
   /// separately from any other filter groups.
   /// </summary>
   Task<List<string>> GetPossibleFilterValuesAsync(int applicationId, int fieldId, List<string> checkedValues, List<DataFilterGroup> rlsFilters, CancellationToken cToken = default);

   /// <summary>
   /// Получает результат запроса для конструктора таблиц
   /// </summary>
   Task<QueryData> GetModelTablePreviewQueryDataAsync(EtlTable etlTable, List<DataFilterGroup> rlsFilters, IEnumerable<string> omitColumnNames, CancellationToken cToken = default);

   /// <summary>
   /// Получает трансформированные данные из файлового источника данных для конструктора наборов данных
   /// </summary>
   /// <param name="dataset">Набор данных</param>
   /// <param name="transformations">Трансформации</param>
   /// <param name="cToken">Токен отмены</param>
   Task<QueryData> GetTransformedFileSourceQueryData(DataSet dataset, List<DataSetTransformationViewModel> transformations, CancellationToken cToken = default);

   /// <summary>
   /// Получает исполняемость 
   /// </summary>
   Task<bool> GetIsEnabledValuesAsync(
      Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties> flatDataConfigs,
      DataConfigAdditional dataConfigAdditional,
      DashboardItemViewOptionsViewModel viewOptions,
      int applicationId,
      DataSource dataSource,
      GraphType graphType,
      IDataWarehouse dataWarehouse,
      int? queryLimit,
      DataConfigItem conditionalDisplayDataConfigItem = null,
      DataSetField filterField = null,
      FilterType? filterType = null,
      List<string> values = null,
      CancellationToken cToken = default);

   /// <summary>
   /// Получает результат визуализации в "желаемый результат" (предыдущая логика get dashboard item)
   /// </summary>
   /// <param name="flatDataConfigs">конфиги из которых удалили все typeProperties</param>
   Task<BaseGraphResult> PrepareDashboardItemResultAsync(
      Dictionary<string, DataConfig> dataConfigs,
      DataConfigAdditional dataConfigAdditional,
      DashboardItemViewOptionsViewModel viewOptions,
      int applicationId,
      DataSource dataSource,
      GraphType graphType,
      Dictionary<string, DataConfigItem> flatDataConfigs,
      bool exportMode = false,
      CancellationToken cToken = default);
}
