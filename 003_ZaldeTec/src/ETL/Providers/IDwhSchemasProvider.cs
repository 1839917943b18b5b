using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ETL.Providers;

/// <summary>
/// Управляет именами системных хранилищ
/// </summary>
/// <remarks>
/// Исключительно внутреннее представление, дает наружу процессов только названия схем. Детали реализации (работа над кэшем хранилища например) - вне представления
/// </remarks>
public interface IDwhSchemasProvider
{
    /// <summary>
    /// Takes no data source, unlike the overloads below, despite returning a Task without the Async
    /// suffix.
    /// </summary>
    Task<string> GetTempTableSchemaName(CancellationToken cToken = default);
    
    /// <summary>
    /// Для источников, реализующих логгику создания временных таблиц <see cref="DataSource"/> должен иметь непустое значение свойства <see cref="DataSource.StorageSchemaName"/>
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task<string> GetTempTableSchemaNameAsync(DataSource datasource, CancellationToken cToken = default);
    /// <summary>
    /// Same lookup by data source id. Per the summary above, the DataSource overload needs
    /// StorageSchemaName set.
    /// </summary>
    Task<string> GetTempTableSchemaNameByAsync(int datasourceId, CancellationToken cToken = default);

    /// <summary>
    /// The folder temp schema can be looked up by EtlTable or, in the next overload, by dataset id.
    /// </summary>
    Task<string> GetFolderTempTableSchemaNameAsync(EtlTable etlTable, CancellationToken cToken = default);
    Task<string> GetFolderTempTableSchemaNameAsync(int datasetId, CancellationToken cToken = default);
    
    /// <summary>
    /// Предоставляет имя дефолтной схемы, в котором должна находиться любая загружаемая сущность <see cref="EtlTable"/>
    /// </summary>
    /// <param name="dataSourceId">Идентификатор источника, для которого будет использоваться дефолтная схема</param>
    /// <param name="cToken"></param>
    Task<string> GetDefaultEtlTableStorageSchemaNameAsync(int dataSourceId, CancellationToken cToken = default);
    /// <summary>
    /// Предоставляет имя схемы, где находятся данные для загрузочного элемента <see cref="EtlTable"/>
    /// Если у <paramref name="etlTableId"/> задано значение дополнительной схемы - она и будет возвращена, в противном же случае результирующая схема будет действовать по поведению <see cref="GetEtlTableStorageSchemaNameOrDefaultAsync"/>, то есть вернет дефолтную схему
    /// </summary>
    /// <param name="etlTableId">Идентификатор загрузочного элемента, для которого будет использоваться схема</param>
    /// <param name="cToken"></param>
    Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default);
    
    /// <summary>
    /// Предоставляет имя схемы, в котором должен находиться конкретный загрузочный элемент <see cref="EtlTable"/>
    /// Если такого нет, то происходит вывод мнимого значения в зависимости от установленного <see cref="DataSourcesSettings.SystemWarehouseTargetConfiguration"/> в БД сущности <see cref="DataSourceSetting"/> для источника, загрузочного элемента
    /// </summary>
    /// <param name="etlTableId">Идентификатор загрузочного элемента, для которого будет использоваться дефолтная схема</param>
    /// <param name="cToken"></param>
    Task<string> GetEtlTableStorageSchemaNameOrDefaultAsync(int etlTableId, CancellationToken cToken = default);

    /// <summary>
    /// Synchronous and takes no arguments, so the shadow schema name does not vary by data source
    /// or table.
    /// </summary>
    string GetShadowTablesSchemaName();
}
