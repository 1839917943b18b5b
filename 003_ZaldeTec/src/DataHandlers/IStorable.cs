using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Etl;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Warehouse storage: loading datasets, checking what is loaded, changing column types, renaming,
/// copying, deleting and shadow tables. Most methods take the schema name explicitly, so the caller
/// resolves the schema first.
/// </summary>
public interface IStorable
{
    /// <summary>
    /// transferLogger is required here, but it is optional in the temp-table load below.
    /// startFromCrone and eventsPublisher may be omitted.
    /// </summary>
    Task LoadDataAsync(EtlTable etlTable, string userId,
        IEtlReloadingLogger transferLogger, bool startFromCrone = false, IPublisher? eventsPublisher = null,
        CancellationToken cToken = default);

    /// <summary>
    /// Loads a DataSource into a temp table. The logger and etlTable may be omitted.
    /// </summary>
    Task LoadDataIntoTempTableAsync(DataSource dataSource, IEtlReloadingLogger? transferLogger = null,
        EtlTable etlTable = null, bool startFromCrone = false,
        CancellationToken cToken = default);

    /// <summary>
    /// The folder load takes only the EtlTable, which may be null.
    /// </summary>
    Task LoadFolderDataIntoTempTableAsync(EtlTable? etlTable, CancellationToken cToken = default);
    /// <summary>
    /// Добавляет данные, переданные <paramref name="queryResultStreaming"/> в таблицу по полному имени <paramref name="tableSchemaName"/>
    /// </summary>
    /// <param name="dataSourceId"></param>
    /// <param name="tableSchemaName">полное имя таблицы с указанием схемы</param>
    /// <param name="queryResultStreaming"></param>
    /// <returns>Количество записанных записей</returns>
    Task<long> AppendIncrementalDataAsync(int dataSourceId, string tableSchemaName,
        QueryResultStreaming queryResultStreaming, CancellationToken cToken = default);
    /// <summary>
    /// By default only the rows-existence check is on. Transformation and query-change checks run
    /// only when requested.
    /// </summary>
    Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(int etlTableId, bool checkTransformations = false, bool checkDataSetQueryChanged = false, bool checkAnyRowsExistence = true, CancellationToken cToken = default);

    Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(EtlTable etlTable, bool checkTransformations = false, bool checkDataSetQueryChanged = false, bool checkAnyRowsExistence = true,
        CancellationToken cToken = default);

    /// <summary>
    /// These overloads have no checkAnyRowsExistence parameter.
    /// </summary>
    Task<bool> CheckDataSetLoadedAsync(int etlTableId, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default);
    /// <summary>
    /// The schema-taking overload below puts checkAnyRowsExistence before the other two bools,
    /// unlike the overloads above. Pass these flags by name so they are not swapped.
    /// </summary>
    Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default);

    /// <summary>
    /// Проверяет, загружен ли которая-либо из информации о датасете - структура таблицы с колонками и/или данные таблицы
    /// </summary>
    /// <param name="storageSchema"></param>
    /// <param name="etlTable"></param>
    /// <param name="checkTransformations"></param>
    /// <param name="checkDataSetQueryChanged"></param>
    /// <returns></returns>
    Task<bool> CheckDataSetLoadedAsync(string storageSchema, EtlTable etlTable, bool checkAnyRowsExistence = true, bool checkTransformations = false, bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default);

    /// <summary>
    /// checkAnyRowsExistence defaults to true. Pass false to skip the rows check.
    /// </summary>
    Task<bool> CheckTableExistenceAsync(string storageSchema, string tableName, bool checkAnyRowsExistence = true, CancellationToken cToken = default);

    /// <summary>
    /// changeStringsTypes defaults to false, so string columns are left as they are unless asked.
    /// </summary>
    Task ChangeFieldsToStorableTypesAsync(string datasetLocationSchema, DataSet dataSet, QueryBuilder query, bool changeStringsTypes = false, CancellationToken cToken = default);
    Task UnsetStringColumnsLimitationsAsync(DataSet dataSet, CancellationToken cToken = default);
    Task<ColumnSchema[]> GetEtlTableSchemaOrDefaultAsync(string etlTableLocationSchema, EtlTable etlTable, CancellationToken cToken = default);
    Task<ColumnSchema[]> GetTableSchemaOrDefaultAsync(string tableLocationSchema, string tableName, CancellationToken cToken = default);
    /// <summary>
    /// Выполняет оптимизацию таблицы в хранилище, чтобы минимизировать объём используемого драйвером хранилища места.
    /// Во-первых, для некоторых случаев возможна конвертация колонок из строковых в нумерационные. Раньше это проводилось прямо в загрузочном пути - это замедляло процесс
    /// Во-вторых, применяется компрессия на выбранных колонках, что также уменьшает занимаемые данными объемы
    /// См. подробнее <see cref="WarehousesOptimizationKeeper" /> и <see cref="WarehouseCompressionOptimization" />
    /// </summary>
    /// <param name="etlTable"> объект <see cref="EtlTable"/>, для загрузки которого выполняется оптимизация. Достаточно заполнить только Id </param>
    /// <param name="timeout"> выполняет таймаут оптимизации - если оптимизация выполняется дольше таймаута - должно произойти отменение операции. Для разных драйверов вариативно</param>
    /// <param name="cToken"></param>
    /// <returns>Задача об отработке оптимизаций</returns>
    Task PerformStorageOptimizationsAsync(string etlTableLocationSchema, EtlTable etlTable, TimeSpan? timeout=null, CancellationToken cToken = default);
    /// <summary>
    /// Выполняет оптимизацию таблицы в хранилище, чтобы минимизировать объём используемого драйвером хранилища места.
    /// Во-первых, для некоторых случаев возможна конвертация колонок из строковых в нумерационные. Раньше это проводилось прямо в загрузочном пути - это замедляло процесс
    /// Во-вторых, применяется компрессия на выбранных колонках, что также уменьшает занимаемые данными объемы
    /// См. подробнее <see cref="WarehousesOptimizationKeeper" /> и <see cref="WarehouseCompressionOptimization" />
    /// </summary>
    Task PerformStorageOptimizationsAsync(string datasetLocationSchema, string tableName, CancellationToken cToken = default);

    /// <summary>
    /// Создает новую таблицу <paramref name="tableName"/> в схеме <paramref name="schemaName"/>. Таблица заполняется результатом выполнения запроса <paramref name="query"/>, принимающего параметры из <paramref name="queryParameters"/>
    /// Если какая-либо из этих вещей уже существует - предварительно удаляет таблицу и пересоздает
    /// </summary>
    /// <param name="schemaName">Схема, в которой создается таблица и исполняется запрос</param>
    /// <param name="tableName">Название создаваемой таблицы</param>
    /// <param name="query">Запрос для заполнения данными таблицы</param>
    /// <param name="queryParameters"></param>
    Task InsertQueryToTableAsync(string schemaName, string tableName, string query, List<QueryParameter>? queryParameters = null,
        CancellationToken cToken = default);
    /// <summary>
    /// Takes full names that include the schema. The overload below takes the schema and two bare
    /// table names.
    /// </summary>
    Task RenameTableAsync(string oldFullName, string newFullName, CancellationToken cToken = default);
    /// <summary>
    /// Переименовывает таблицу с названием <paramref name="oldTableName"/> в схеме <paramref name="schemaName"/> на название <paramref name="newTableName"/>
    /// </summary>
    /// <param name="schemaName">Имя схемы, в которой находится таблица, которую нужно переименовать</param>
    /// <param name="oldTableName">Старое имя таблицы</param>
    /// <param name="newTableName">Новое имя таблицы</param>
    Task RenameTableAsync(string schemaName, string oldTableName, string newTableName, CancellationToken cToken = default);
    Task DeleteDataWarehouseDataSourceStorageAsync(DataSource dataSource, CancellationToken cToken = default);
    /// <summary>
    /// needDeleteEmptyDatabaseSchema defaults to false, so the schema is kept unless the caller
    /// asks otherwise.
    /// </summary>
    Task DeleteDataWarehouseTableAsync(string databaseSchema, string tableName, bool needDeleteEmptyDatabaseSchema = false, CancellationToken cToken = default);
    Task DeleteDataWarehouseEtlTableStorageAsync(EtlTable etlTable, CancellationToken cToken = default);
    Task DeleteDataWarehouseEtlTableStorageAsync(int etlTableId, CancellationToken cToken = default);
    Task<string> GetDatasetTablePathAsync(DataSet dataSet, CancellationToken cToken = default);
    /// <summary>
    /// Synchronous, unlike GetDatasetTablePathAsync. The caller passes the schema in instead of
    /// having it looked up.
    /// </summary>
    string GetEtlTablePath(string etlTableLocationSchema, EtlTable etlTable);
    /// <summary>
    /// Создает дополнительную таблицу для нужд иерархических датасетов или датасетов, у которых есть порядок сортировки
    /// Таблица используется для получения первоначальных индексов строчек таблицы-результата запроса. Первоначальная таблица может в запросе иметь в себе отфильтрованные неопределнныге строки, так что без этой таблицы
    /// нумерация строчек будет некорректной, а нумерация необходима для постраничной загрузки и обработки (needTotal)
    /// </summary>
    /// <param name="schemaName"></param>
    /// <param name="originalTableName"></param>
    /// <param name="duplicateTableName"></param>
    /// <param name="isNeedCopyData"></param>
    /// <param name="cToken"></param>
    Task DuplicateTableAsync(string schemaName, string originalTableName, string duplicateTableName, bool isNeedCopyData = false, CancellationToken cToken = default);
    /// <summary>
    /// Copies across schemas. isNeedCopyData defaults to false, as in the single-schema overload.
    /// </summary>
    Task DuplicateTableAsync(string sourceSchemaName, string targetSchemaName, string originalTableName, string duplicateTableName, bool isNeedCopyData = false, CancellationToken cToken = default);

    /// <summary>
    /// Builds the shadow table under the given name from a left and a right column description.
    /// </summary>
    Task<ShadowTableDescriptor> CreateRelationshipShadowTableAsync(ColumnInfoForShadowTable leftColumnInfo,
        ColumnInfoForShadowTable rightColumnInfo, string tableName, CancellationToken cToken = default);
    /// <summary>
    /// Находит все существующие теневые таблицы отношений, принадлежащие системе
    /// </summary>
    /// <param name="cToken"></param>
    Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default);
    Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default);

    /// <summary>
    /// tableSchemaName is the full name. defaultConnectionString may be null. The count is returned
    /// as a long.
    /// </summary>
    Task<long> GetRecordsQtyInTableAsync(string tableSchemaName, string? defaultConnectionString = null,
        CancellationToken cToken = default);
}
