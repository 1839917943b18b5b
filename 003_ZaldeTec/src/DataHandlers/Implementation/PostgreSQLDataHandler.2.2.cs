/*
 * Reads the primary key column names of one PostgreSQL table from information_schema and returns
 * them, passed through QuoteIdentifier, as an immutable list.
 */
using ZaldeTec.Clickhouse;
using ZaldeTec.Core;
using ZaldeTec.Core.DatabaseHandlers;
using ZaldeTec.Core.DatabaseHandlers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        public async Task<IImmutableList<string>> GetTablePrimaryKeyValuesAsync(string? schemaName, string tableName, CancellationToken cToken)
        {
            // Single quotes are doubled so the name stays inside the SQL literal; a null or empty
            // schema drops this filter, so same-named tables in every schema match.
            var schemaFilter = string.IsNullOrEmpty(schemaName) ? string.Empty : $"AND tc.table_schema = '{schemaName.Replace("'", "''")}' ";
            // DISTINCT merges column names repeated across schemas when unfiltered; a null
            // tableName becomes the empty literal ''.
            var sqlPrimaryKey = $"SELECT DISTINCT kc.column_name FROM information_schema.table_constraints tc JOIN information_schema.key_column_usage kc ON kc.table_name = tc.table_name AND kc.table_schema = tc.table_schema AND kc.constraint_name = tc.constraint_name WHERE tc.constraint_type = 'PRIMARY KEY' {schemaFilter}AND tc.table_name = '{tableName?.Replace("'", "''")}' AND kc.ordinal_position is not null ";
            var list = new List<string>();

            //Получаем колонки первичного ключа
            var primaryKeyQueryResult = await GetQueryResultStreamedInternalAsync(GetDataWarehouseConnectionString(), sqlPrimaryKey, cToken);

            // Only each row's first cell is used; null or empty values are dropped before quoting.
            list.AddRange(primaryKeyQueryResult.RowsDataStreaming.Select(x => x.FirstOrDefault()?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Select(QuoteIdentifier));

            // No key columns yields the shared empty instance.
            return list.Any() ? list.ToImmutableList() : ImmutableList<string>.Empty;
        }
    }
}
