using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ETL.Providers;

/// <summary>
/// Интерфейс сервиса получения схем для таблиц ETL.
/// </summary>
public interface IDwhSchemasProvider
{
    /// <summary>
    /// Возвращает схему для временной таблицы(системный). <see cref="GetTempTableSchemaNameAsync(DataSource)"/>
    /// </summary>
    Task<string> GetTempTableSchemaName(CancellationToken cToken = default);

    /// <summary>
    /// Возвращает схему для временной таблицы по данным источника данных.
    /// </summary>
    Task<string> GetTempTableSchemaNameAsync(DataSource datasource, CancellationToken cToken = default);

    /// <summary>
    /// Возвращает схему для временной таблицы по данным источника данных.
    /// </summary>
    Task<string> GetTempTableSchemaNameByAsync(int datasourceId, CancellationToken cToken = default);

    /// <summary>
    /// Получает схему хранения данных для согласно папке csv ресурса DataSet
    /// </summary>
    /// <returns>Схема хранения данных</returns>
    Task<string> GetFolderTempTableSchemaNameAsync(EtlTable etlTable, CancellationToken cToken = default);

    /// <summary>
    /// Получает схему хранения данных для согласно папке csv ресурса DataSet
    /// </summary>
    /// <returns>Схема хранения данных</returns>
    Task<string> GetFolderTempTableSchemaNameAsync(int datasetId, CancellationToken cToken = default);

    /// <summary>
    /// Takes a data source id, while the overloads below take an ETL table id, so the int arguments
    /// are not interchangeable. Use this one when only the data source of a table is known.
    /// </summary>
    Task<string> GetDefaultEtlTableStorageSchemaNameAsync(int dataSourceId, CancellationToken cToken = default);

    /// <summary>
    /// Получает схему хранения данных для согласно не папке csv ресурса DataSet
    /// </summary>
    /// <returns>Схема хранения данных</returns>
    Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default);

    /// <summary>
    /// Получает схему хранения данных согласно таблице Data set или default если таблица не найдена.
    /// </summary>
    /// <returns>Схема хранения данных</returns>
    Task<string> GetEtlTableStorageSchemaNameOrDefaultAsync(int etlTableId, CancellationToken cToken = default);

    /// <summary>
    /// Возвращает схему хранения теневых таблиц.
    /// </summary>
    string GetShadowTablesSchemaName();
}
