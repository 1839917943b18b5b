/*
 * Runs SQL text against a PostgreSQL connection and turns the result into column descriptions plus
 * rows of strings, reads column metadata for a named table, and tests whether connection
 * parameters can open a connection. GetQueryData and GetColumnNamesFromTable both pass each Npgsql
 * column schema entry through ConvertNpgsqlColumnDataType to get a DataSetFieldDataType.
 * GetQueryData then uses that type for each column to pick how each cell value is formatted as
 * text. The caller of GetQueryData owns the connection and transaction, while
 * GetColumnNamesFromTable and CheckConnectivity open and close their own connections built from
 * data source parameters.
 */
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using ReadOnlyAttribute = System.ComponentModel.ReadOnlyAttribute;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Builds one QueryFieldData per result column from the reader's schema, reusing the column
    /// name as the alias and marking expression columns as Function fields. A column whose
    /// AllowDBNull is unknown is treated as nullable. The reader must be open, because the schema
    /// is read from the live result.
    /// </summary>
    private static async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(NpgsqlDataReader reader, CancellationToken cToken = default)
    {
        if (reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        if (reader.IsClosed)
        {
            throw new ArgumentException($@"Reader cannot be closed when try getting query fields information.");
        }

        ReadOnlyCollection<Npgsql.Schema.NpgsqlDbColumn> columns = await reader.GetColumnSchemaAsync(cToken);

        List<QueryFieldData> result = new List<QueryFieldData>(columns.Count);

        foreach (Npgsql.Schema.NpgsqlDbColumn column in columns)
        {
            DataSetFieldDataType? dataType = ConvertNpgsqlColumnDataType(column);

            if (!dataType.HasValue)
            {
                continue;
            }

            result.Add(new QueryFieldData
            {
                DataType = dataType.Value,
                ColumnName = column.ColumnName,
                ColumnAlias = column.ColumnName,
                FieldType = column.IsExpression.HasValue && column.IsExpression.Value ? DataSetFieldType.Function : DataSetFieldType.Column,
                Nullable = column.AllowDBNull ?? true
            });
        }

        return result;
    }

    /// <summary>
    /// Runs the query and stores each row as a string array in QueryResult, keyed by its zero-based
    /// row index. A maxRows of null or 0 means no limit. For example, maxRows 2 keeps rows 0 and 1
    /// and then stops because index reaches 2. FieldData is filled before any row is read, because
    /// every cell is formatted by looking up its column's DataType at FieldData[i].
    /// </summary>
    public static async Task<QueryData> GetQueryData(NpgsqlConnection connection, NpgsqlTransaction transaction, string executedQueryString, int? maxRows, CancellationToken cToken = default)
    {
        QueryData queryData = new QueryData();

        #pragma warning disable CA1416
        // AllResultTypesAreUnknown asks Npgsql to return every column in PostgreSQL's text form,
        // so booleans arrive as "t" or "f" rather than as bool.
        NpgsqlCommand command = new NpgsqlCommand(executedQueryString, connection, transaction)
        {
            AllResultTypesAreUnknown = true
        };

        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.KeyInfo);

        try
        {
            queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);

            int index = 0;

            // Two checks are applied for each row: ReadAsync must return a row, and the row limit
            // must not yet be reached.
            while (await dr.ReadAsync(cToken) && (maxRows is null || maxRows is 0 || (index < maxRows && maxRows.HasValue)))
            {
                List<string> row = new List<string>();

                for (int i = 0; i < dr.FieldCount; i++)
                {
                    object value = dr.GetValue(i);

                    string? stringValue = null;

                    if (value != null)
                    {
                        switch (value)
                        {
                            // SQL NULL becomes a null entry in the row, not an empty string.
                            case DBNull:
                                stringValue = null;
                                break;
                            default:
                                {
                                    // Date, DateTime and Time columns all go through the same
                                    // formatter, which receives the column type so it can choose
                                    // the output for that type.
                                    if (queryData.FieldData[i].DataType == DataSetFieldDataType.Date)
                                    {
                                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                                    }
                                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.DateTime)
                                    {
                                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                                    }
                                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Time)
                                    {
                                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                                    }
                                    else
                                    {
                                        string strVal = value.ToString()!;

                                        // PostgreSQL writes booleans as "t" and "f", and these
                                        // become "true" and "false" only when the column is also
                                        // typed Boolean. A String column holding "t" keeps its
                                        // value unchanged.
                                        bool isBooleanValue = strVal == "t" || strVal == "f";

                                        if (isBooleanValue && queryData.FieldData[i].DataType == DataSetFieldDataType.Boolean)
                                        {
                                            stringValue = value.ToString() == "t" ? bool.TrueString.ToLower() : bool.FalseString.ToLower();
                                        }
                                        else
                                        {
                                            // Binary values are formatted with FormatBinaryValue,
                                            // and doubles use the shared double representation.
                                            // Any other value falls back to ToString.
                                            if (value is byte[] byteArrayValue)
                                            {
                                                stringValue = QueryDataValueFormatter.FormatBinaryValue(byteArrayValue);
                                            }
                                            else if (value is double doubleValue)
                                            {
                                                stringValue = DoubleExtensions.GetDoubleValueStringRepresentation(doubleValue);
                                            }
                                            else
                                            {
                                                stringValue = value.ToString()!;
                                            }
                                        }
                                    }

                                    break;
                                }
                        }
                    }

                    row.Add(stringValue!);
                }

                queryData.QueryResult.Add(index, row.ToArray());

                index++;
            }

            return queryData;
        }
        finally
        {
            // The reader is disposed here even when reading or formatting throws. The connection
            // stays open for the caller's transaction.
            await dr.DisposeAsync();
        }
    }

    /// <summary>
    /// Date and Time are matched on the PostgreSQL type first. Any other column is mapped from its
    /// CLR type: int and long become Numeric, float, double and decimal become Decimal, DateTime
    /// becomes DateTime, and bool becomes Boolean. Strings and every unmatched type fall back to
    /// String.
    /// </summary>
    private static DataSetFieldDataType? ConvertNpgsqlColumnDataType(Npgsql.Schema.NpgsqlDbColumn columnData)
    {
        DataSetFieldDataType? result = default;
        Type type = columnData.DataType;

        if (columnData.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Date)
        {
            result = DataSetFieldDataType.Date;
        }
        else if (columnData.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Time)
        {
            result = DataSetFieldDataType.Time;
        }
        else
        {
            if (type == typeof(int) || type == typeof(long))
            {
                result = DataSetFieldDataType.Numeric;
            }
            else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                result = DataSetFieldDataType.Decimal;
            }
            else if (type == typeof(string))
            {
                result = DataSetFieldDataType.String;
            }
            else if (type == typeof(DateTime))
            {
                result = DataSetFieldDataType.DateTime;
            }
            else if (type == typeof(bool))
            {
                result = DataSetFieldDataType.Boolean;
            }
            else
            {
                result = DataSetFieldDataType.String;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the unlimited SELECT text as the key and the table's column descriptions as the
    /// value. Unlike GetReaderFieldsDataAsync, it leaves Nullable unset.
    /// </summary>
    public override async Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default)
    {
        string cs = GetConnectionStringFromParameters(dataSource.Parameters);

        StringBuilder escapedTableName = new StringBuilder();

        // Each dot-separated part is quoted on its own, and any embedded quote is doubled. For
        // example, my.tab"le becomes "my"."tab""le", so names stay as written and can contain
        // quotes.
        foreach (string s in tableName.Split("."))
        {
            if (escapedTableName.Length > 0)
            {
                escapedTableName.Append(".");
            }

            escapedTableName.Append("\"" + s.Replace("\"", "\"\"") + "\"");
        }

        string queryString = "SELECT * FROM " + escapedTableName.ToString();
        List<QueryFieldData>? fieldData = new List<QueryFieldData>();

        #pragma warning disable CA1416
        await using NpgsqlConnection connection = new NpgsqlConnection(cs);

        try
        {
            await connection.OpenAsync(cToken);
            await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cToken);

            // LIMIT 1 is added only to this command, so at most one row is fetched while the
            // column schema is still returned. The query string returned to the caller has no
            // limit.
            NpgsqlCommand command = new NpgsqlCommand(queryString + " LIMIT 1", connection, transaction);

            NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
           
            #pragma warning restore CA1416

            // The reader is assigned to an await-using variable so it is disposed before the
            // transaction and the connection.
            await using NpgsqlDataReader reader = dr;
            ReadOnlyCollection<Npgsql.Schema.NpgsqlDbColumn> columnData = await reader.GetColumnSchemaAsync(cToken);

            foreach (Npgsql.Schema.NpgsqlDbColumn column in columnData)
            {
                DataSetFieldDataType? dataType = ConvertNpgsqlColumnDataType(column);

                if (!dataType.HasValue)
                {
                    continue;
                }

                fieldData.Add(new QueryFieldData
                {
                    DataType = dataType.Value,
                    ColumnName = column.ColumnName,
                    ColumnAlias = column.ColumnName,
                    FieldType = column.IsExpression.HasValue && column.IsExpression.Value ? DataSetFieldType.Function : DataSetFieldType.Column
                });
            }
        }
        catch
        {
            throw;
        }
        finally
        {
            // The connection is closed whether the schema read succeeds or throws, and any
            // exception is still passed on to the caller.
            await connection.CloseAsync();
        }

        return new KeyValuePair<string, List<QueryFieldData>>(queryString, fieldData);
    }

    /// <summary>
    /// Reports connectivity as a value instead of throwing: true with null on success, or false
    /// with the exception. Failures while building the connection string are reported the same way,
    /// because that step is also inside the try block.
    /// </summary>
    public async override Task<KeyValuePair<bool, Exception?>> CheckConnectivity(Dictionary<string, string>? fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null, CancellationToken cToken = default)
    {
        #pragma warning disable CA1416
        try
        {
            // New field parameters are used when supplied, with the previous parameters passed
            // along to them. Otherwise only the previous parameters are used, so a caller must
            // supply at least one of the two.
            string cs = fieldParameters is not null ? GetConnectionStringFromFieldParameters(fieldParameters, previousParameters) : GetConnectionStringFromParameters(previousParameters!);
            await using NpgsqlConnection con = new NpgsqlConnection(cs);
            await con.OpenAsync(cToken);
            await con.CloseAsync();

            return new KeyValuePair<bool, Exception?>(true, null);
        }
        catch (Exception ex)
        {
            return new KeyValuePair<bool, Exception?>(false, ex);
        }
        #pragma warning restore CA1416
    }

}
