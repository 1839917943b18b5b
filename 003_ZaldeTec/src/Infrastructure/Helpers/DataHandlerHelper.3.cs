/*
 * Builds a process-wide registry holding one instance of each concrete data handler found by
 * reflection, then answers lookups against it: a handler for a data source type, the types offered
 * as data sources, and checked casts to the capability interfaces. It also reads the major Oracle
 * version through a handler's own query path and blanks password values in connection strings. The
 * registry is filled once in the static constructor and is only read afterwards.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSource;
using Npgsql;
using ZaldeTec.Infrastructure.Services;
using ZaldeTec.Services.Interfaces;
using OdbcLikeHiveHandler = ZaldeTec.DataHandlers.Implementation.ApacheHiveDataHandler.OdbcHandler;
using OdbcClickhouseHandler = ZaldeTec.DataHandlers.Implementation.ClickhouseDataHandler.OdbcHandler;
using OdbcLikeMSSQLHandler = ZaldeTec.DataHandlers.Implementation.MSSQLDataHandler.OdbcHandler;
using OdbcOracleLikeDataHandler = ZaldeTec.DataHandlers.Implementation.OracleDataHandler.OdbcHandler;
using OdbcPostgreSQLLikeHandler = ZaldeTec.DataHandlers.Implementation.PostgreSQLDataHandler.OdbcHandler;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static partial class DataHandlerHelper
    {
        /// <summary>
        /// Matches either a double-quoted value ending in a quote and a semicolon, or an unquoted
        /// value up to the first semicolon; the quoted form is tried first, so a semicolon inside
        /// the quotes stays part of the value.
        /// </summary>
        [GeneratedRegex("Password=(\".+?\";|.+?;)", RegexOptions.IgnoreCase)]
        private static partial Regex PasswordSearchRegex();

        [GeneratedRegex("Pwd=(\".+?\";|.+?;)", RegexOptions.IgnoreCase)]
        private static partial Regex PwdSearchRegex();

        internal static List<AbstractDataHandler> AllDataHandlers { get; }

        static DataHandlerHelper()
        {
            AllDataHandlers = [];

            foreach (var dataHandlerType in typeof(AbstractDataHandler).Assembly.GetTypes()
                                                                       .Where(w => !w.IsAbstract && typeof(AbstractDataHandler).IsAssignableFrom(w) &&
                                                                                   w != typeof(AbstractDataHandler)).ToArray())
            {
                // GetConstructor returns null when a handler has no public parameterless
                // constructor; the null-forgiving call then throws, which fails the whole type
                // initialization, so every concrete handler needs such a constructor.
                if (dataHandlerType.GetConstructor(Type.EmptyTypes)!.Invoke(null) is AbstractDataHandler dataHandler)
                    AllDataHandlers.Add(dataHandler);
            }
        }

        public static AbstractDataHandler GetDataHandlerByType(DataSourceType dataSourceType)
        {
            // First throws InvalidOperationException when no registered handler reports this type;
            // the matched entry is passed through Copy before it is returned.
            return AllDataHandlers.First(f => f.Type == dataSourceType).Copy();
        }

        public static List<DataSourceTypeViewModel> GetDataSourceTypes()
        {
            // Only handlers implementing IDataSource are offered, minus the listed ODBC flavour
            // handlers and the legacy Oracle handler, which stay reachable through
            // GetDataHandlerByType but are kept out of this list.
            return AllDataHandlers
                   .Where(h => h is IDataSource and not OdbcLikeHiveHandler and not OdbcClickhouseHandler and not OdbcLikeMSSQLHandler
                               and not OdbcMySqlDataHandler and not OdbcSapHanaDataHandler and not OdbcOracleLikeDataHandler and not OdbcPostgreSQLLikeHandler and not OdbcTrinoDataHandler and not OdbcFirebirdDataHandler
                               and not OracleLegacyDataHandler)
                   .Select(h => new DataSourceTypeViewModel { Type = h.Type, DataSourceCategory = h.DataSourceCategory }).ToList();
        }

        /// <summary>
        /// Each To* method is a checked cast: a handler lacking the interface causes a plain
        /// Exception whose message names the role, not an InvalidCastException.
        /// </summary>
        public static IDataSource ToIDataSource(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IDataSource result)
                throw new Exception("Specified data type cannot be used as a data source");
            return result;
        }

        public static IFileDataSource ToIFileDataSource(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IFileDataSource result)
                throw new Exception("Specified data type cannot be used as a file data source");
            return result;
        }

        public static IRestAPIDataSource ToIRestAPIDataSource(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IRestAPIDataSource result)
                throw new Exception("Specified data type cannot be used as a REST API data source");
            return result;
        }

        public static IDatabaseSource ToIDatabaseSource(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IDatabaseSource result)
                throw new Exception("Specified data type cannot be used as a database source");
            return result;
        }

        public static IDataWarehouse ToIDataWarehouse(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IDataWarehouse result)
                throw new Exception("Specified data type cannot be used as a data warehouse");
            return result;
        }

        public static IStorable ToIStorable(this AbstractDataHandler dataHandler)
        {
            if (dataHandler is not IStorable result)
                throw new Exception("Specified data type cannot be used as a storable");
            return result;
        }

        public static async Task<int> GetOracleVersionAsync(IOracleHandler dbHandler, string connectionString, CancellationToken cancellationToken = default)
        {
            // A handler that is not also an IDatabaseSource makes this cast throw
            // InvalidCastException.
            var databaseSource = (IDatabaseSource)dbHandler;

            var queryBuilder =
                new QueryBuilder(databaseSource, "SELECT version FROM PRODUCT_COMPONENT_VERSION WHERE product LIKE 'Oracle Database%'");

            // The query must produce exactly one row holding exactly one value, or Single throws;
            // a value such as 19.3.0.0.0 splits into 19, 3, 0, 0, 0.
            var result =
                (await databaseSource.GetQueryResult(connectionString, queryBuilder, null, true, false, true, null, cancellationToken)).QueryData.QueryResult.Single().Value.Single().Split('.');

            // Only the part before the first dot is parsed, so the example above returns 19; a
            // non-numeric first part makes int.Parse throw FormatException.
            return int.Parse(result.First());
        }

        /// <summary>
        /// Берет Connection string и находит в нём пароль в виде "Pwd=" или "Password=" и заменяет всё, что входить до первой ";" на пустую строку
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static string ClearPasswordValuesInConnectionString(string connectionString)
        {
            // Password= is replaced before Pwd=, both ignoring case; for example
            // Server=a;Password=x;Pwd=y; becomes Server=a;Password=;Pwd=;. A value with no closing
            // semicolon, such as a trailing Password=x, is not matched and stays unchanged.
            connectionString = PasswordSearchRegex().Replace(connectionString, "Password=;");
            connectionString = PwdSearchRegex().Replace(connectionString, "Pwd=;");

            return connectionString;
        }
    }
}
