/*
 * Turns the column headers of a dataset's ClickHouse temp table into a data row and then replaces
 * its column names with MD5 hashes. It connects to the folder's temp-table schema and reads a
 * sample from the temp-table query. It overwrites row 0 of that sample with the column aliases,
 * orders it, removes zero bytes and inserts it into the table. Columns without a dot are renamed
 * in place to their hash. Each dotted column is copied into a new hashed column, and the part of
 * its name before the first dot is then dropped as a column. The entries of
 * sampleQueryResult.FieldData are rewritten to the hashed names as each column is handled.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Cronos;
using Hangfire;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Import;
using ZaldeTec.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using Microsoft.Extensions.Logging;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Models.Models.DashboardElements;
using ZaldeTec.Extensions.Models;
using ZaldeTec.Infrastructure.Abstract;
using ZaldeTec.DataHandlers.Context;
using ZaldeTec.DataHandlers.Extensions;
using ZaldeTec.DataHandlers.Helpers;
using ZaldeTec.DataHandlers.Interfaces;
using ZaldeTec.DataHandlers.QlikCalendar.Interfaces;
using ZaldeTec.Exceptions.Qlik;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.ExternalConnectors;
using ZaldeTec.Models.ETL.Windows;
using ZaldeTec.Models.Helpers;
using ZaldeTec.QlikCalendar;
using ZaldeTec.Import;
using ZaldeTec.Import.API.Helpers;
using ZaldeTec.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ZaldeTec.Configuration;
using ZaldeTec.DataHandlers.Constants;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.Types;
using ZaldeTec.Enums;
using ZaldeTec.Import.Services;
using ZaldeTec.Migrator.MigratorServices;
using ZaldeTec.SharedIdentifiers.Claims;
using ZaldeTec.SharedIdentifiers.Constants;
using ZaldeTec.StorageHandlers;
using ZaldeTec.DataHandlers.Exceptions;
using ClickHouse.Client.Utility;
using ZaldeTec.BIExports;
using Hangfire.Server;
using ZaldeTec.DataHandlers;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Enums.Csv;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Clickhouse Data Handler
/// </summary>
public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
  /// <summary>
  /// Because clickhouse is case sensitive, old qvds can contain columns with the same name, but different case.
  /// We need to take advantage of the fact that queryResult contains the first row with column names and hash all of them and return them as the first row.
  /// </summary>
  /// <param name="etlTable"></param>
  /// <exception cref="ArgumentException"></exception>
  private async Task HashAndAddColumnNamesToFirstRowAsync(EtlTable etlTable, CancellationToken cToken = default)
  {
    ArgumentNullException.ThrowIfNull(etlTable);

    var connectionString = GetDataWarehouseConnectionString();
    var tempTableSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

    // Pointing the connection's database at the temp schema lets the unqualified table name in
    // every later statement resolve there, and the one-hour timeout covers the ALTER statements.
    var connectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
    {
      Database = tempTableSchemaName,
      Timeout = TimeSpan.FromSeconds(TimeConstants.SecondsInHour)
    };

    var connection = await this.ClickhouseConnectionFactory.GetConnectionAsync(connectionStringBuilder.ConnectionString, cToken: cToken);
    try
    {
      await connection.OpenAsync(cToken);

      var dataSourceId = etlTable.GetDataSourceId(true);
      var tempTableQuery = await GetTempTableQuery(dataSourceId, etlTable.Id, checkLenght: true, cToken: cToken);
      var sampleQueryResult = await GetQueryData(connection, tempTableQuery.ToString(), 1, cToken);
      var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
      var insertExpression = "INSERT INTO \"" + tableName + "\" VALUES ";
      // Index 0 of the sample must already exist; it is replaced by the aliases, so the inserted
      // row carries the header names instead of data values.
      sampleQueryResult.QueryResult[0] = sampleQueryResult.FieldData.Select(s => s.ColumnAlias).ToArray();
      var queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(sampleQueryResult));
      // Each remaining row becomes one parenthesized tuple such as (v1, v2), and the tuples are
      // joined with commas into a single multi-row INSERT.
      var insertExpressionValues = queryResult.QueryResult.Values.Select(s => "(" + string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s)) + ")");
      var finalExpression = insertExpression + string.Join(", ", insertExpressionValues);

      var insertCommand = connection.CreateCommand();
      insertCommand.CommandText = finalExpression;

      await insertCommand.ExecuteNonQueryAsync(cToken);

      //Rename columns without . in name, because clickhouse doesn't allow to create column with same name after rename table with less strict validation
      foreach (var field in sampleQueryResult.FieldData.Where(k => !k.ColumnName.Contains('.')))
      {
        // For example, a column named Sales is renamed to Qvd.HashColumnNameMd5("Sales"). The hash
        // is written into the SQL unquoted, unlike the original name.
        var hashedColumnName = Qvd.HashColumnNameMd5(field.ColumnName);
        var renameQuery = $"ALTER TABLE {tableName} RENAME COLUMN {QuoteIdentifier(field.ColumnName)} TO {hashedColumnName}";

        var renameCommand = connection.CreateCommand();
        renameCommand.CommandText = renameQuery;

        await renameCommand.ExecuteNonQueryAsync(cToken);

        // Update the FieldData with the new hashed name to keep the metadata in sync
        field.ColumnName = hashedColumnName;

        // Alias and name both take the hash so later queries built from FieldData refer to the
        // renamed column.
        field.ColumnAlias = hashedColumnName;
      }

      // The set keeps each name prefix once. For example, Order.Date and Order.Id both yield
      // Order, which is dropped a single time.
      var columnsForDelete = new HashSet<string>();
      //Create columns with . in name. We need to drop old columns later
      foreach (var field in sampleQueryResult.FieldData.Where(l => l.ColumnName.Contains('.')))
      {
        var hashedColumnName = Qvd.HashColumnNameMd5(field.ColumnName);

        // Placing the new column AFTER its source keeps the hashed copy at the same position in
        // the column order.
        var createQuery =
          $"ALTER TABLE {tableName} ADD COLUMN  {hashedColumnName} {GetSqlDataType(field.DataType, field.Nullable, field.Min, field.Max)} AFTER {QuoteIdentifier(field.ColumnName)}";
        // WHERE 1 matches every row, so the whole source column is copied into the hashed column.
        var updateQuery =
          $"ALTER TABLE {tableName} Update {hashedColumnName}  = {QuoteIdentifier(field.ColumnName)} WHERE 1";

        var createCommand = connection.CreateCommand();
        createCommand.CommandText = createQuery;

        await createCommand.ExecuteNonQueryAsync(cToken);

        var updateCommand = connection.CreateCommand();
        updateCommand.CommandText = updateQuery;

        await updateCommand.ExecuteNonQueryAsync(cToken);

        //We need to drop table columns after rename
        columnsForDelete.Add(field.ColumnName.Split('.').First());

        // Update the FieldData with the new hashed name
        field.ColumnName = hashedColumnName;

        field.ColumnAlias = hashedColumnName;
      }

      // Drops run only after every dotted column has been created and copied, so no copy reads
      // from a column that has already been dropped.
      foreach (var castedColumnToDelete in columnsForDelete)
      {
        var dropQuery = $"ALTER TABLE {tableName} DROP COLUMN {QuoteIdentifier(castedColumnToDelete)}";

        var dropCommand = connection.CreateCommand();
        dropCommand.CommandText = dropQuery;

        await dropCommand.ExecuteNonQueryAsync(cToken);
      }
    }
    finally
    {
      // Runs on success, failure or cancellation, so the connection is always disposed.
      if (connection is not null)
        await connection.DisposeAsync();
    }
  }
}
