/*
 * Helpers for data sources: attaching warehouse schema parameters, reading Host and Port from
 * semicolon-separated connection strings, and filtering and ordering data source lists. The host
 * and port readers both parse through ConnectionStringToDictionary and throw their own exception
 * when the key is absent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Exceptions.Concrete.DataSource;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DataSourceExtensions
{
    public static DataSource AddDatabaseSchemeParameters(this DataSource dataSource, DatabaseSettings databaseSettings)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentNullException.ThrowIfNull(databaseSettings);
        ArgumentNullException.ThrowIfNull(databaseSettings.DataWarehouse);

        // Creates the collection when it is absent, so the two Add calls below can't hit null.
        // Both parameters get the same warehouse schema name, and each call appends a fresh pair
        // rather than replacing existing entries.
        dataSource.Parameters ??= [];

        dataSource.Parameters.Add(new Models.DataSourceParameter() { DataSourceId = dataSource.Id, DataSource = dataSource, Name = "DWHSchemeName", Value = databaseSettings.DataWarehouse.Sources.All.SchemaName });
        dataSource.Parameters.Add(new Models.DataSourceParameter() { DataSourceId = dataSource.Id, DataSource = dataSource, Name = "FileTempTableDWHSchemeName", Value = databaseSettings.DataWarehouse.Sources.All.SchemaName });

        return dataSource;
    }

    /// <summary>
    /// Example: " Host=db;Port=5432; " is trimmed to "Host=db;Port=5432" and split into two pairs,
    /// giving {Host: db, Port: 5432}. Keys are case-sensitive, and the first occurrence of a
    /// repeated key is kept. A value keeps only the text up to its next '='. Every segment must
    /// hold an '=', or reading keyValuePair[1] throws IndexOutOfRangeException.
    /// </summary>
    public static Dictionary<string, string> ConnectionStringToDictionary(string connectionString)
    {
        var connectionStringParams = connectionString.Trim().TrimEnd(';').Split(";");
        var connectionParams = new Dictionary<string, string>();

        foreach (var connectionStringParam in connectionStringParams)
        {
            var keyValuePair = connectionStringParam.Split("=");
            connectionParams.TryAdd(keyValuePair[0], keyValuePair[1]);
        }
        return connectionParams;
    }

    public static string GetHostValueFromConnectionString(string connectionString)
    {
        // The key must be exactly "Host"; "host=..." is not found and raises
        // HostParameterNotFoundException.
        if (ConnectionStringToDictionary(connectionString).TryGetValue("Host", out var host))
        {
            return host;
        }
        else
        {
            throw new HostParameterNotFoundException();
        }
    }

    public static string GetPortValueFromConnectionString(string connectionString)
    {
        if (ConnectionStringToDictionary(connectionString).TryGetValue("Port", out var port))
        {
            return port;
        }
        else
        {
            throw new PortParameterNotFoundException();
        }
    }

    public static bool IsValidDataSourceForQueryResult(this DataSource dataSource)
    {
        return dataSource.Category == DataSourceCategory.ORACLE || dataSource.Category == DataSourceCategory.RelationalDatabase;
    }

    public static IEnumerable<DataSource> FilterBySearchText(this IEnumerable<DataSource> dataSources, string searchText)
    {
        // A null or empty search returns the input sequence itself. Otherwise a source matches
        // when its own name, or the name of any of its data sets, contains the text ignoring case.
        // A null DataSets collection counts as no match.
        if (string.IsNullOrEmpty(searchText))
            return dataSources;

        return dataSources.Where(ds => ds.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                                       || ds.DataSets?.Any(d => d.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)) == true);
    }

    /// <summary>
    /// Sorting booleans in descending order puts true first. So relational databases come first,
    /// then read-access sources, then those whose id is in selectedDataSources (null means none),
    /// and finally sources are sorted by name.
    /// </summary>
    public static IOrderedQueryable<DataSource> ApplyDefaultDataSourceOrdering(this IQueryable<DataSource> query, IEnumerable<int>? selectedDataSources)
    {
        return query.OrderByDescending(ds => ds.Category == DataSourceCategory.RelationalDatabase)
            .ThenByDescending(ds => ds.AccessDataType == AccessDataType.Read)
            .ThenByDescending(ds => (selectedDataSources ?? new List<int>()).Contains(ds.Id))
            .ThenBy(ds => ds.Name);
    }
}
