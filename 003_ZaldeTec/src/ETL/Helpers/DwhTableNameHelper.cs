/*
 * Builds DWH and ETL table names from numeric ids by string formatting alone, with no database
 * access except whatever EtlHelper.GetDataSourceId does for the temp-table overload that takes an
 * EtlTable. Data-source and data-set tables share the "datasource_{id}" stem, and temp tables add
 * a "_new" suffix. A preliminary load puts "preview_" before the whole name, so preview and
 * regular loads never share a table name.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ETL.Helpers;

public static class DwhTableNameHelper
{
    /// <summary>
    /// Получить имя таблицы в DWH для соответствующего источника данных
    /// </summary>
    /// <param name="datasourceId">Идентификатор источника</param>
    /// <param name="isPreliminary">Признак того, что это временная таблица для результатов предварительной загрузки</param>
    /// <returns>Имя таблицы датасета</returns>
    public static string GetDwhTableName(int datasourceId, bool isPreliminary = false)
    {
        var tableName = $"datasource_{datasourceId}";

        if (isPreliminary)
        {
            // The prefix goes in front of the finished name, so id 5 gives "preview_datasource_5".
            tableName = $"preview_{tableName}";
        }

        return tableName;
    }

    /// <summary>
    /// Получить имя таблицы в DWH для соответствующего датасета
    /// </summary>
    /// <param name="datasourceId">Идентификатор источника</param>
    /// <param name="datasetId">Идентификатор датасета</param>
    /// <param name="isPreliminary">Признак того, что это временная таблица для результатов предварительной загрузки</param>
    /// <returns>Имя таблицы датасета</returns>
    public static string GetDwhTableName(int datasourceId, int datasetId, bool isPreliminary = false)
    {
        var tableName = $"datasource_{datasourceId}_dataset_{datasetId}";

        if (isPreliminary)
        {
            // For data source 5 and data set 7 with isPreliminary true, the result is
            // "preview_datasource_5_dataset_7".
            tableName = $"preview_{tableName}";
        }

        return tableName;
    }


    public static string GetTempTableName(
        int dataSourceId,
        bool isPreliminaryLoad = false)
    {
        var tempTableName = $"datasource_{dataSourceId}_new";

        if (isPreliminaryLoad)
        {
            tempTableName = $"preview_{tempTableName}";
        }

        return tempTableName;
    }

    public static string GetTempTableName(EtlTable etlTable, bool isPreliminaryLoad = false)
    {
        // The data source id comes from the table through EtlHelper, while the data set part of
        // the name is the table's own Id.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        var tempTableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}_new";

        if (isPreliminaryLoad)
        {
            tempTableName = $"preview_{tempTableName}";
        }

        return tempTableName;
    }

    public static string GetEtlTableName(EtlTable etlTable)
    {
        // The type pattern also matches subclasses of DataSet or SectionAccessTable; any other
        // runtime type throws NotSupportedException.
        var prefix = etlTable switch
        {
            DataSet => "dataset_",
            SectionAccessTable => "section_access_table_",
            _ => throw new NotSupportedException($"{nameof(GetEtlTableName)} is not implemented for class {etlTable.GetType()}")
        };

        return $"{prefix}{etlTable.Id}";
    }

    public static string GetEtlTableName<T>(int tableId) where T : EtlTable
    {
        var tableType = typeof(T);
        // Unlike the instance overload, this compares exact types, so T must be DataSet or
        // SectionAccessTable itself; a subclass falls to the default branch and throws.
        switch (tableType)
        {
            case { } when tableType == typeof(DataSet):
                return $"dataset_{tableId}";
            case { } when tableType == typeof(SectionAccessTable):
                return $"section_access_table_{tableId}";
            default:
                throw new NotSupportedException($"GetEtlTableName is not implemented for class {tableType.Name}");
        }
    }
}
