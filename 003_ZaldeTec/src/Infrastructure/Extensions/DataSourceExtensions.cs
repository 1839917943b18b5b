using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete.DataSource;
using System.Linq.Expressions;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DataSourceExtensions
{
    /// <summary>
    /// Appends two parameters that both hold the warehouse "All" schema name. Existing entries are
    /// not checked, so a second call adds duplicates.
    /// </summary>
    public static DataSource AddDatabaseSchemeParameters(this DataSource dataSource, DatabaseSettings databaseSettings)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentNullException.ThrowIfNull(databaseSettings);
        ArgumentNullException.ThrowIfNull(databaseSettings.DataWarehouse);

        dataSource.Parameters ??= new();

        dataSource.Parameters.Add(new DataSourceParameter()
        {
            DataSourceId = dataSource.Id,
            DataSource = dataSource,
            Name = "DWHSchemeName",
            Value = databaseSettings.DataWarehouse.Sources.All.SchemaName
        });

        dataSource.Parameters.Add(new DataSourceParameter()
        {
            DataSourceId = dataSource.Id,
            DataSource = dataSource,
            Name = "FileTempTableDWHSchemeName",
            Value = databaseSettings.DataWarehouse.Sources.All.SchemaName
        });

        return dataSource;
    }

    /// <summary>
    /// Converts a connection string to a dictionary of key-value pairs.
    /// </summary>
    public static Dictionary<string, string> ConnectionStringToDictionary(string connectionString)
    {
        // The trailing semicolon is removed first so it does not leave an empty last segment.
        // Example: "Host=db;Port=5432;" gives {Host: "db", Port: "5432"}.
        var parameters = connectionString
            .Trim()
            .TrimEnd(';')
            .Split(";");

        var connectionParameters = new Dictionary<string, string>();

        foreach (var parameter in parameters)
        {
            // Only the first '=' splits, so "Password=a=b" keeps "a=b" as the value.
            var kvp = parameter.Split("=", 2);
            // With a repeated key, the first value wins.
            _ = connectionParameters.TryAdd(kvp[0], kvp[1]);
        }

        return connectionParameters;
    }

    /// <summary>
    /// Extracts the value of the Host parameter from a connection string.
    /// </summary>
    /// <param name="connectionString">postgresql connection string</param>
    /// <returns>The Host value that was found in the «connectionString» parameter</returns>
    public static string GetHostValueFromConnectionString(string connectionString)
    {
        if (ConnectionStringToDictionary(connectionString).TryGetValue("Host", out var host))
        {
            return host;
        }

        throw new HostParameterNotFoundException();
    }

    /// <summary>
    /// Extracts the value of the Port parameter from a connection string.
    /// </summary>
    /// <param name="connectionString">postgresql connection string</param>
    /// <returns>The Port value that was found in the «connectionString» parameter</returns>
    public static string GetPortValueFromConnectionString(string connectionString)
    {
        if (ConnectionStringToDictionary(connectionString).TryGetValue("Port", out var port))
        {
            return port;
        }

        throw new PortParameterNotFoundException();
    }

    public static bool IsValidDataSourceForQueryResult(this DataSource dataSource)
    {
        return dataSource.Category is DataSourceCategory.DB or DataSourceCategory.DWH;
    }

    public static IEnumerable<DataSource> FilterBySearchText(this IEnumerable<DataSource> dataSources, string searchText)
    {
        // Null or empty search text returns the sequence unfiltered.
        if (string.IsNullOrEmpty(searchText))
        {
            return dataSources;
        }

        // A data source matches on its own name or any data set name, ignoring case. A null
        // DataSets collection counts as no match.
        return dataSources
            .Where(ds => ds.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                         || (ds.DataSets?.Any(d => d.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)) == true));
    }

    public static IOrderedQueryable<DataSource> ApplyDefaultDataSourceOrdering(this IQueryable<DataSource> query, IEnumerable<int> selectedDataSources)
    {
        // Descending order on a boolean puts true first. The order is data-warehouse sources, then
        // writable (manually loaded) ones, then selected ids, then name.
        return query
            .OrderByDescending(ds => ds.Category == DataSourceCategory.DWH)
            .ThenByDescending(ds => ds.AccessDataType == ZaldeTec.Models.Enums.AccessDataType.ReadAndWrite)
            .ThenByDescending(ds => selectedDataSources.Contains(ds.Id))
            .ThenBy(ds => ds.Name);
    }
}
