/*
 * Keeps one registry of every concrete AbstractDataHandler in its assembly, built by reflection on
 * first use of the class. Callers look handlers up by DataSourceType or list the selectable types,
 * which leaves out legacy and ODBC variants. Extension methods narrow a handler to one source
 * interface and throw when it does not implement it. Oracle's major version is read by running a
 * query through the handler, and two regexes blank password values in connection strings.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSource;
using System.Data.Odbc;

namespace ZaldeTec.Infrastructure.Helpers;

public static partial class DataHandlerHelper
{
    /// <summary>
    /// The static constructor fills this once, and lookups only read it.
    /// </summary>
    internal static List<AbstractDataHandler> AllDataHandlers { get; } = new();
    
    static DataHandlerHelper()
    {
        // Only non-abstract subclasses are taken, and each needs a public parameterless
        // constructor to be created below.
        var types = typeof(AbstractDataHandler).Assembly.GetTypes()
            .Where(w => !w.IsAbstract && typeof(AbstractDataHandler).IsAssignableFrom(w) && w != typeof(AbstractDataHandler))
            .ToArray();

        foreach (var type in types)
        {
            var constructor = type.GetConstructor(Type.EmptyTypes);

            var instance = constructor.Invoke(null) as AbstractDataHandler;

            AllDataHandlers.Add(instance);
        }
    }

    public static AbstractDataHandler GetDataHandlerByType(DataSourceType dataSourceType)
    {
        // Takes the first registered handler with that Type and throws InvalidOperationException
        // if there is none. The shared instance is passed through Copy before it is returned.
        return AllDataHandlers.First(f => f.Type == dataSourceType).Copy();
    }
    
    public static List<DataSourceTypeViewModel> GetDataSourceTypes()
    {
        // Legacy Oracle and the ODBC-based handler variants are hidden, so only the remaining
        // handlers are offered as types, each with its category.
        return AllDataHandlers
            .Where(h => h is not null and not OracleLegacyDataHandler and not ApacheHiveDataHandler.OdbcHandler and not ClickhouseDataHandler.OdbcHandler and not MSSQLDataHandler.OdbcHandler and not OdbcMySqlDataHandler and not OdbcSapHanaDataHandler and not OracleDataHandler.OdbcHandler and not PostgreSQLDataHandler.OdbcHandler and not OdbcTrinoDataHandler and not OdbcFirebirdDataHandler)
            .Select(h => new DataSourceTypeViewModel { Type = h.Type, DataSourceCategory = h.DataSourceCategory })
            .ToList();
    }

    #region IDataSource

    public static IDataSource ToIDataSource(this AbstractDataHandler dataHandler)
    {
        // Every AbstractDataHandler is already an IDataSource, so null is the only input rejected
        // here.
        if (dataHandler is null)
        {
            throw new Exception("Specified data type cannot be used as a data source");
        }

        return dataHandler;
    }
    
    public static IFileDataSource ToIFileDataSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IFileDataSource dataSource)
        {
            throw new Exception("Specified data type cannot be used as a file data source");
        }

        return dataSource;
    }

    public static IRestAPIDataSource ToIRestAPIDataSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IRestAPIDataSource dataSource)
        {
            throw new Exception("Specified data type cannot be used as a REST API data source");
        }

        return dataSource;
    }

    public static IDatabaseSource ToIDatabaseSource(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IDatabaseSource dataSource)
        {
            throw new Exception("Specified data type cannot be used as a database source");
        }

        return dataSource;
    }

    public static IDataWarehouse ToIDataWarehouse(this AbstractDataHandler dataHandler)
    {
        if (dataHandler is not IDataWarehouse dataWarehouse)
        {
            throw new Exception("Specified data type cannot be used as a data warehouse");
        }

        return dataWarehouse;
    }

    public static IStorable ToIStorable(this AbstractDataHandler dataHandler)
    {
        var dataWarehouse = dataHandler as IStorable;

        if (dataHandler is not IStorable)
        {
            throw new Exception("Specified data type cannot be used as a storable");
        }

        return dataWarehouse;
    }

    public static async Task<int> GetOracleVersionAsync(IOracleHandler dbHandler, string connectionString, CancellationToken cancellationToken = default)
    {
        var queryBuilder = new QueryBuilder((IQueryPartsHandler)dbHandler, "SELECT version FROM PRODUCT_COMPONENT_VERSION WHERE product LIKE 'Oracle Database%'");

        var response = await ((IDatabaseSource)dbHandler).GetQueryResult(connectionString, queryBuilder, null, false, cToken: cancellationToken);

        // The query must yield exactly one row holding exactly one value, or Single throws.
        var res = response.QueryData.QueryResult.Single().Value.Single();

        // Keeps the text before the first dot, so "19.0.0.0.0" gives 19. A non-numeric prefix
        // makes int.Parse throw FormatException.
        var version = int.Parse(res.Split('.').First());

        return version;
    }
    
    /// <summary>
    /// e.g. "Password=pass
    /// </summary>
    public static string ClearPasswordValuesInConnectionString(string connectionString)
    {
        // Case-insensitive, and the key is rewritten as "Password=". For example,
        // "Server=db;Password=abc;" becomes "Server=db;Password=;". Only a value followed by a
        // semicolon matches.
        connectionString = PasswordSearchRegex()
            .Replace(connectionString, "Password=;");

        // The Pwd= key gets the same treatment, so "FileDsn=;Pwd=pwd;" becomes "FileDsn=;Pwd=;".
        connectionString = PwdSearchRegex()
            .Replace(connectionString, "Pwd=;");
        
        return connectionString;
    }
    

    #endregion
}
