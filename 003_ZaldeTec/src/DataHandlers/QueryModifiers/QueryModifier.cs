/*
 * Rewrites a SQL query so that columns the application cannot store as they are come back as
 * double or hex text. ModifyQueryColumnsToStorableDoubleValuesAsync reads the query's column
 * schema, wraps the original query as a subquery aliased innerQuery, and selects every column
 * again through an outer query builder. Subclasses supply the per-dialect tests and cast
 * expressions that decide each column's form.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.QueryModifiers
{
    public abstract class QueryModifier : IQueryModifier
    {
        private readonly AbstractDatabaseHandler _databaseHandler;
        private readonly string _connectionString;
        private readonly DMSType _dMSType;
        private readonly IDbConnectionsFactory _connectionsFactory;

        public QueryModifier(AbstractDatabaseHandler databaseHandler, string connectionString, DMSType dMSType, IDbConnectionsFactory connectionsFactory)
        {
            // The connection string and factory are checked here, so a bad argument fails at
            // construction rather than at the first rewrite.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException($"'{nameof(connectionString)}' cannot be null or whitespace.", nameof(connectionString));
            }

            _databaseHandler = databaseHandler;
            _connectionsFactory = connectionsFactory ?? throw new ArgumentNullException(nameof(connectionsFactory));
            _connectionString = connectionString;
            _dMSType = dMSType;
        }

        public abstract string GetCastedStorableDoubleColumnName(string columnName);

        /// <summary>
        /// The default returns the name unchanged, so a subclass that flags binary columns without
        /// overriding this still selects them as they are.
        /// </summary>
        public virtual string GetCastedStorableBinaryColumnName(string columnName)
        {
            return columnName;
        }

        public abstract bool IsNonStorableDoubleColumn(DbColumn dbColumn);

        public virtual bool IsNonStorableBinaryColumn(DbColumn dbColumn)
        {
            return false;
        }

        public virtual async Task<string> ModifyQueryColumnsToStorableDoubleValuesAsync(string query, CancellationToken cToken = default)
        {
            // Each call opens and disposes its own connection; nothing is shared between calls.
            var connection = _connectionsFactory.CreateDbConnection(_dMSType, _connectionString);

            await using (connection.ConfigureAwait(false))
            {
                await connection.OpenAsync(cToken).ConfigureAwait(false);
                var command = connection.CreateCommand();

                await using (command.ConfigureAwait(false))
                {
                    command.CommandText = query;
                    // SchemaOnly asks the provider for column metadata without returning rows, so
                    // the query is described rather than read.
                    var reader = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cToken).ConfigureAwait(false);

                    await using (reader.ConfigureAwait(false))
                    {
                        var dbColumns = await reader.GetColumnSchemaAsync(cToken).ConfigureAwait(false);
                        var queryBuilder = new QueryBuilder(_databaseHandler)
                        {
                            FromPart = _databaseHandler.ExpressionBuilder.SubQuery(query, "innerQuery")
                        };

                        foreach (var item in dbColumns)
                        {
                            // The quoted name serves both inside the cast and as the alias, so the
                            // outer query keeps the inner column names; for example, a money
                            // column on SQL Server becomes CAST(quoted name as float) aliased by
                            // that same quoted name.
                            var name = _databaseHandler.QuoteIdentifier(item.ColumnName);

                            // The double test wins over the binary one, and a column matching
                            // neither is selected unchanged.
                            if (IsNonStorableDoubleColumn(item))
                            {
                                queryBuilder.AddSelectElement(GetCastedStorableDoubleColumnName(name), name);
                            }
                            else if (IsNonStorableBinaryColumn(item))
                            {
                                queryBuilder.AddSelectElement(GetCastedStorableBinaryColumnName(name), name);
                            }
                            else
                            {
                                queryBuilder.AddSelectElement(name);
                            }
                        }


                        return queryBuilder.ToString();
                    }
                }
            }

        }
    }
}
