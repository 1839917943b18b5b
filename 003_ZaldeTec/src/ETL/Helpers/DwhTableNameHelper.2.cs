using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.SectionAccess;

namespace ZaldeTec.ETL.Helpers;

public static class DwhTableNameHelper
{
    /// <summary>
    /// Generates the data warehouse table name from the datasource id
    /// <para>Do not use this for datasets as datasources can have multiple datasets mapped</para>
    /// </summary>
    public static string GetDwhTableName(int datasourceId, bool isPreliminary = false)
    {
        // Example: id 5 gives "datasource_5", or "preview_datasource_5" for a preview.
        var tableName = $"datasource_{datasourceId}";
        if (isPreliminary)
            tableName = "preview_" + tableName;

        return tableName;
    }

    /// <summary>
    /// Generates the data warehouse table name from the datasource id and dataset id
    /// </summary>
    public static string GetDwhTableName(int datasourceId, int datasetId, bool isPreliminary = false)
    {
        // Example: 5 and 12 give "datasource_5_dataset_12".
        var tableName = $"datasource_{datasourceId}_dataset_{datasetId}";
        if (isPreliminary)
            tableName = "preview_" + tableName;

        return tableName;
    }

    /// <summary>
    /// Generates a temporary table name associated with the specified datasource
    /// </summary>
    public static string GetTempTableName(int dataSourceId, bool isPreliminaryLoad = false)
    {
        // The "_new" suffix marks the temp table, and the preview prefix goes in front of the
        // whole name.
        var tableName = $"datasource_{dataSourceId}_new";
        if (isPreliminaryLoad)
            tableName = "preview_" + tableName;

        return tableName;
    }

    /// <summary>
    /// Generates table name associated with the specified datasource and dataset
    /// <para>Adds the dataset id to the table name</para>
    /// </summary>
    public static string GetTempTableName(EtlTable etlTable, bool isPreliminaryLoad = false)
    {
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, withCaching: true);
        // Example: data source 5 and table 12 give "datasource_5_dataset_12_new".
        var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}_new";
        if (isPreliminaryLoad)
            tableName = "preview_" + tableName;

        return tableName;
    }

    /// <summary>
    /// Builds a name for the specified <see cref="EtlTable"/>
    /// </summary>
    public static string GetEtlTableName(EtlTable etlTable)
    {
        // The type pattern also matches subclasses of DataSet or SectionAccessTable. Any other
        // type throws.
        return etlTable switch
        {
            DataSet => $"dataset_{etlTable.Id}",
            SectionAccessTable => $"section_access_table_{etlTable.Id}",
            _ => throw new NotSupportedException($"{nameof(GetEtlTableName)} is not implemented for class {etlTable.GetType()}")
        };
    }

    public static string GetEtlTableName<T>(int tableId) where T : EtlTable
    {
        var type = typeof(T);
        // This compares exact types, so a subclass of DataSet throws here while the instance
        // overload accepts it.
        if (type == typeof(DataSet))
            return $"dataset_{tableId}";

        if (type == typeof(SectionAccessTable))
            return $"section_access_table_{tableId}";

        throw new NotSupportedException($"{nameof(GetEtlTableName)} is not implemented for class {type.Name}");
    }
}
