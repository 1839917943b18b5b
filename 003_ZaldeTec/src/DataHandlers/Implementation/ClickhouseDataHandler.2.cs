/*
 * Adds the ClickHouse-specific members of a data warehouse handler: reading query results into
 * string rows, mapping ClickHouse and CLR column types to dataset field types, mapping dataset
 * field types back to ClickHouse SQL type names, and choosing a query constructor for common
 * queries. The connection-based methods share one pattern: build a connection string from data
 * source or form parameters, get a connection from ClickhouseConnectionFactory, open it, do the
 * work, close it, and dispose it in a finally block. GetColumnNamesFromTable reads a table's
 * columns from a single-row query and maps each CLR field type through
 * ConvertClickhouseColumnDataType. ExtractDataBulkAsync pages data by adding a limit and offset to
 * a cloned query and handing it to GetQueryResult.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Readers;
using ClickHouse.Client.Numerics;
using NLog;
using Newtonsoft.Json;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryConstructors.Implementation;
using ZaldeTec.Services.Etl;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Runs executedQueryString on a connection it receives and does not open, and turns each
        /// result row into a string array in queryData.QueryResult. The row's key is its zero-based
        /// index. A null or zero maxRows reads every row.
        /// </summary>
        private async Task<QueryData> GetQueryData(ClickHouseConnection connection, string executedQueryString, int? maxRows, CancellationToken cToken = default(CancellationToken))
        {

            // The linked source is handed to both the command and the reader call, so the query
            // can be cancelled through cToken or through the source itself.
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            var cmd = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCancellationToken.Token);

            cmd.CommandText = executedQueryString;
            var dr = await cmd.ExecuteCancellableReaderAsync(linkedCancellationToken, CommandBehavior.Default);
            try
            {

                // When maxRows is null, 500 is passed to the QueryData constructor, while the read
                // loop below still treats a null maxRows as no limit.
                var queryData = new QueryData(maxRows ?? 500, dr.FieldCount);

                // Field metadata must be set before the loop, because each column's DataType picks
                // the formatting branch for its values.
                queryData.FieldData = GetReaderFieldsData(dr);

                int rowsCnt = 0;
                // ReadAsync runs before the limit test. With maxRows = 3, rows 0, 1 and 2 are
                // stored, then a fourth read happens, rowsCnt is 3, and the loop ends without
                // storing that row.
                while (await dr.ReadAsync(cToken) && (!maxRows.HasValue || maxRows == 0 || rowsCnt < maxRows))
                {
                    // A fresh array is needed for each row because it is stored in the dictionary
                    // by reference.
                    var rowSet = new string[dr.FieldCount];

                    for (int j = 0; j < dr.FieldCount; j++)
                    {

                        var value = dr[j];


                        string stringValue = null;

                        // SQL NULLs come back as DBNull or null and are kept as null entries in
                        // the row, not as the text "null".
                        if (value == null || value is DBNull)
                        {
                            stringValue = null;
                        }
                        else
                        {
                            // Date, DateTime and Time columns are chosen by the declared field
                            // type rather than the runtime type of the value, and all three go
                            // through the same formatter with that type.
                            if (queryData.FieldData[j].DataType == DataSetFieldDataType.DateTime)
                            {

                                stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);
                            }
                            else if (queryData.FieldData[j].DataType == DataSetFieldDataType.Date)
                            {

                                stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);

                            }
                            else if (queryData.FieldData[j].DataType == DataSetFieldDataType.Time)
                            {

                                stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);

                            }
                            else if (value is byte[])
                            {

                                // Byte arrays are handled before the generic array test below, so
                                // binary data goes to the binary formatter and is not printed as a
                                // list of numbers.
                                stringValue = QueryDataValueFormatter.FormatBinaryValue((byte[])value);

                            }
                            else
                            {
                                // An array's ToString returns its type name, for example
                                // "System.Int32[]", so this test matches arrays of System types. A
                                // ClickHouseDecimal array's name does not contain "System", so it
                                // needs its own test.
                                if (
                                    ((value.ToString().Contains("System") && value.ToString().Contains("[]")
                                    && value is System.Collections.IEnumerable) ||
                                         value is ClickHouseDecimal[]))
                                {

                                    // For double[] and ClickHouseDecimal[] each element is
                                    // formatted like a scalar double, so the text matches single
                                    // values. An array of nullable doubles has element type
                                    // double?, so it takes the else branch.
                                    var type = value.GetType().GetElementType();



                                    if (type == typeof(double) || type == typeof(ClickHouseDecimal))
                                    {

                                        List<string> vls = new List<string>();

                                        // The column is read again through GetValue and
                                        // enumerated, and each element's representation is
                                        // collected.
                                        foreach (var v in (System.Collections.IEnumerable)dr.GetValue(j))
                                        {

                                            vls.Add(ExpressionBuilder.CastToDoubleRepresentation(v));
                                        }

                                        // The elements are joined with ", " inside brackets, for
                                        // example two elements A and B become "[A, B]".
                                        stringValue = "[" + string.Join(", ", vls) + "]";
                                    }
                                    else
                                    {
                                        // Any other array is joined from each element's ToString,
                                        // for example int[] {1, 2, 3} becomes "[1, 2, 3]". A null
                                        // element becomes an empty entry, as string.Join does.
                                        stringValue = "[" + string.Join(", ", ((System.Collections.IEnumerable)dr.GetValue(j)).Cast<object>()) + "]";
                                    }

                                }
                                else
                                {
                                    // Scalar double and ClickHouseDecimal values use the same
                                    // representation as array elements. Float and decimal values
                                    // are not included here and fall through to ToString.
                                    if (value is double || value is ClickHouseDecimal)
                                    {
                                        stringValue = ExpressionBuilder.CastToDoubleRepresentation(value);
                                    }
                                    else
                                    {
                                        stringValue = value.ToString();
                                    }

                                }

                            }

                        }

                        // Every column index is written, with null for NULL values, so each row
                        // array has exactly FieldCount entries.
                        rowSet[j] = stringValue;
                    }
                    queryData.QueryResult.Add(rowsCnt, rowSet);

                    rowsCnt++;
                }

                return queryData;
            }
            finally
            {
                // The reader is disposed in finally, so it is released even when formatting a
                // value throws or the read is cancelled.
                if (dr != null)
                {
                    await dr.DisposeAsync();
                }
            }
        }


        /// <summary>
        /// Maps a column to a dataset field type. A matching ClickHouse type string wins first:
        /// "Nullable(Date32)" gives Date whatever the CLR type is. Otherwise the CLR type decides.
        /// Every path assigns a value, so the result is never null, and unmatched types such as
        /// Guid become String.
        /// </summary>
        private DataSetFieldDataType? ConvertClickhouseColumnDataType(Type columnData, string fieldTypeStr = null)
        {
            DataSetFieldDataType? result = null;

            // Integer CLR types of any width or signedness, nullable or not, map to Numeric.
            Type[] intTypesNonNullable = new Type[] { typeof(SByte), typeof(Byte), typeof(Int16), typeof(UInt16), typeof(Int32), typeof(UInt32), typeof(Int64), typeof(UInt64) };

            Type[] intTypes = new Type[] { typeof(SByte?), typeof(Byte?), typeof(Int16?), typeof(UInt16?), typeof(Int32?), typeof(UInt32?), typeof(Int64?), typeof(UInt64?) };

            // Float, double, decimal and ClickHouseDecimal, nullable or not, all map to Decimal.
            var floatTypes = new Type[] { typeof(Single), typeof(Double), typeof(decimal), typeof(ClickHouseDecimal) };

            var floatTypesNullable = new Type[] { typeof(Single?), typeof(Double?), typeof(decimal?), typeof(ClickHouseDecimal?) };

            // Only the exact strings listed match. A null fieldTypeStr, or a string such as
            // "DateTime64(3)", matches no case and falls through to the CLR type checks.
            switch (fieldTypeStr)
            {
                case "Date32":
                case "Nullable(Date32)":
                case "LowCardinality(Nullable(Date32))":
                case "LowCardinality(Date32)":
                case "Date":
                case "Nullable(Date)":
                case "LowCardinality(Nullable(Date))":
                case "LowCardinality(Date)":
                    return DataSetFieldDataType.Date;

                case "Nullable(DateTime)":
                case "LowCardinality(Nullable(DateTime))":
                case "LowCardinality(DateTime)":
                case "DateTime":
                    return DataSetFieldDataType.DateTime;

            }

            // Time is produced only from TimeOnly or TimeOnly?, because no type string in the
            // switch leads to it.
            if (columnData == typeof(DateOnly) || columnData == typeof(DateOnly?))
            {
                result = DataSetFieldDataType.Date;
            }
            else if (columnData == typeof(TimeOnly) || columnData == typeof(TimeOnly?))
            {
                result = DataSetFieldDataType.Time;
            }
            else if (intTypesNonNullable.Contains(columnData) || intTypes.Contains(columnData))
            {
                result = DataSetFieldDataType.Numeric;
            }
            else if (floatTypes.Contains(columnData) || floatTypesNullable.Contains(columnData))
            {
                result = DataSetFieldDataType.Decimal;
            }
            else if (columnData == typeof(DateTime) || columnData == typeof(DateTimeOffset))
            {
                result = DataSetFieldDataType.DateTime;
            }
            else if (columnData == typeof(DateTime?) || columnData == typeof(DateTimeOffset?))
            {
                result = DataSetFieldDataType.DateTime;
            }
            else if (columnData == typeof(string))
            {
                result = DataSetFieldDataType.String;
            }
            else if (columnData == typeof(bool))
            {
                result = DataSetFieldDataType.Boolean;
            }
            else
            {
                result = DataSetFieldDataType.String;
            }

            return result;
        }

        /// <summary>
        /// Gets the column names from table.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns>
        ///   The query string and the column data.
        /// </returns>
        public override async Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default(CancellationToken))
        {
            // The linked token source is passed to the cancellable command and reader. Opening the
            // connection uses cToken directly.
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cToken);

            var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            // Each dot-separated part is escaped and wrapped in double quotes. Backslashes are
            // doubled before quotes are escaped, so the backslashes added for quotes are not
            // doubled again. For example, db.my"t becomes "db"."my\"t".
            var cTableName = string.Join(".", tableName.Split(".").Select(s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            // This query, without the LIMIT, is what the method returns to the caller as the key
            // of the result.
            var queryString = "SELECT * FROM " + cTableName;

            var fieldData = new List<QueryFieldData>();

            var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken);
            try
            {
                await connection.OpenAsync(cToken);


                // Only the reader's column names and types are used, so a single row is enough.
                var columnDataCommandText = queryString + $" LIMIT 1";//apply limit toavoid large outputs

                var cmd = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCancellationToken.Token);
                cmd.CommandText = columnDataCommandText;

                var dr = await cmd.ExecuteCancellableReaderAsync(linkedCancellationToken, CommandBehavior.Default);
                try
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        var columnData = dr.GetFieldType(i);
                        var name = dr.GetName(i);

                        // No type string is passed, so only the CLR field type reported by the
                        // reader decides the mapping.
                        var dataSetFieldDataType = ConvertClickhouseColumnDataType(columnData);

                        // ConvertClickhouseColumnDataType always returns a value, so every column
                        // is added in reader order, with its name used as both column name and
                        // alias.
                        if (dataSetFieldDataType != null)
                        {

                            fieldData.Add(new QueryFieldData()
                            {
                                DataType = dataSetFieldDataType.Value,
                                ColumnName = name,
                                ColumnAlias = name,
                                FieldType = DataSetFieldType.Column

                            });

                        }
                    }

                }
                finally
                {
                    if (dr != null) await dr.DisposeAsync();
                }

                // Close runs only when the metadata read succeeds. On any exception, the finally
                // block still disposes the connection.
                await connection.CloseAsync();

            }
            finally
            {
                if (connection != null) await connection.DisposeAsync();
            }


            return new KeyValuePair<string, List<QueryFieldData>>(queryString, fieldData);
        }

        /// <summary>
        /// Checks the connectivity.
        /// </summary>
        /// <param name="fieldParameters">The field parameters.</param>
        /// <param name="previousParameters">The previous parameters.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns>
        ///   Key indicates whether the result is successful. Value contains the <see cref="Exception"/> if an error occurs.
        /// </returns>
        public override async Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null, CancellationToken cToken = default(CancellationToken))
        {
            // Every exception, including one from building the connection string, is caught and
            // returned as a false result rather than thrown to the caller.
            try
            {
                string connectionString;

                //create connection depending on whether we use captured created parameters or saved data source parameters for check

                if (fieldParameters != null)
                {
                    // Parameters captured from a form take precedence and are combined with
                    // previousParameters. When fieldParameters is null, only the saved parameters
                    // build the connection string.
                    connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);

                }
                else
                {
                    connectionString = GetConnectionStringFromParameters(previousParameters);
                }


                var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken);
                try
                {
                    await connection.OpenAsync(cToken);

                    await connection.CloseAsync();

                    // The success result is returned from inside the try, so the finally block
                    // disposes the connection before the caller receives it.
                    return new KeyValuePair<bool, Exception>(true, null);

                }
                finally
                {
                    if (connection != null) await connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, Exception>(false, ex);
            }
        }

        /// <summary>
        /// constructs common query for the replica
        /// </summary>
        /// <param name="commonQueryData"></param>
        /// <returns></returns>
        public override async Task<QueryBuilder> ConstructCommonQuery(CommonQueryDataDTO commonQueryData)
        {
            // Inapplicable filters are removed only for a positive ApplicationId. A zero or
            // negative id skips this step and goes straight to preparation.
            if (commonQueryData.ApplicationId > 0)
            {
                await DataConfigService.RemoveAllInapplicableFiltersAsync(commonQueryData.DataConfigs, commonQueryData.DataConfigAdditional, commonQueryData.ApplicationId);
            }

            // Preparation runs before the DTO is built, and the DTO takes the same DataConfigs and
            // DataConfigAdditional objects that were prepared.
            await PrepareDataConfigsForCommonQueryAsync(commonQueryData.ApplicationId, commonQueryData.DataConfigs, commonQueryData.DataConfigAdditional, commonQueryData.Options, commonQueryData.GraphType);

            // One DTO instance is shared by every constructor tried below.
            var queryConstructorData = new QueryConstructorDataDTO()
            {
                DatabaseContext = DatabaseContext,
                DatabaseHandler = this,
                DatabaseQueryHandler = DatabaseQueryHandlerFactory.CreateDatabaseQueryHandler(Type),
                DashboardQueryService = DashboardQueryService,
                ApplicationId = commonQueryData.ApplicationId,
                DataConfigs = commonQueryData.DataConfigs,
                DataConfigAdditional = commonQueryData.DataConfigAdditional,
                Options = commonQueryData.Options,
                Limit = commonQueryData.Limit,
                QueryConstructorOptions = commonQueryData.QueryConstructorOptions,
                GraphType = commonQueryData.GraphType,
                CancellationToken = commonQueryData.CancellationToken,
                CteAlias = commonQueryData.CteAlias,
                ApplicationDataContainer = ApplicationDataContainer,
                DataWarehouseSettings = Settings.DatabaseSettings.DataWarehouse,
                ExpressionBuilder = ExpressionBuilder,
                FeatureFlagsSettings = Settings.FeatureFlags
            };

            // For Raw and Shadow relationship models the constructors are tried in a fixed order: root
            // measure, then left-join priority, then the base implementation. The first one that
            // reports itself applicable builds the query.
            if (ApplicationDataContainer.UsedRelationshipType == RelationshipTypeUsedInModel.Raw
                || ApplicationDataContainer.UsedRelationshipType == RelationshipTypeUsedInModel.Shadow)
            {

                var rootMeasureQueryConstructor = new RootMeasureQueryConstructor(queryConstructorData);
                if (await rootMeasureQueryConstructor.PrepareDataAndCheckApplicabilityAsync())
                {
                    // Root measure construction is used as soon as it reports itself applicable,
                    // and the remaining constructors are not created.
                    return await rootMeasureQueryConstructor.ConstructCommonQueryAsync();
                }
                else
                {
                    var leftJoinQueryConstructor = new LeftJoinPriorityQueryConstructor(queryConstructorData);
                    if (await leftJoinQueryConstructor.PrepareDataAndCheckApplicabilityAsync())
                    {
                        return await leftJoinQueryConstructor.ConstructCommonQueryAsync();
                    }
                    else
                    {
                        //otherwise we can just go to the abstract realization
                        return await base.ConstructCommonQuery(commonQueryData);
                    }

                }

            }
            else
            {
                // For relationship types other than Raw and Shadow, the shadow table constructor
                // always builds the query, and the boolean it returns from preparation is not
                // checked.
                var shadowTableQueryConstructor = new ShadowTableQueryConstructor(queryConstructorData);
                await shadowTableQueryConstructor.PrepareDataAndCheckApplicabilityAsync();

                return await shadowTableQueryConstructor.ConstructCommonQueryAsync();
            }
        }

        /// <summary>
        /// Extracts the minimum data from implemented data handler realization.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <param name="query">The query.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns>
        /// The query data.
        /// </returns>
        public override async Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset, int limit, CancellationToken cToken = default(CancellationToken))
        {

            //try to extract the minimum data from data representation

            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            // The limit and offset are added to query.Clone() rather than to query, so each page
            // call starts from the builder the caller passed.
            var queryWithLimit = query.Clone().AddLimitOffset(limit, offset);

            // The options use ProcessType.Ordinary, which is the process type passed to the
            // authentication type lookup.
            var authTypeOption = new DataSourceExternalServicesOptionsDto(dataSource, ProcessType.Ordinary);

            // The authentication type is resolved on every call, and only Kerberos sets the flag
            // passed to the query.
            var kerberosFlow = (await DataSourceAuthenticationTypeExtractor.GetAuthenticationType(authTypeOption, cToken) == ExternalServiceAuthenticationType.Kerberos);

            // No row cap (null) and etl: false are passed, so the row count is bounded only by the
            // limit added to the query.
            var result = await GetQueryResult(connectionString, queryWithLimit, null, etl: false, kerberosFlow: kerberosFlow, cToken: cToken);

            return result.QueryData;
        }

        /// <summary>
        /// Gets the SQL data type.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="nullable">The nullable.</param>
        /// <param name="min">The minimum.</param>
        /// <param name="max">The maximum.</param>
        /// <returns>
        /// System.String.
        /// </returns>
        /// <exception cref="System.Exception">Realization for " + dataType.ToString() + " is not present</exception>
        protected override string GetSqlDataType(DataSetFieldDataType dataType, bool nullable, long? min, long? max)
        {
            // Maps a dataset field type to a ClickHouse column type. Nullable types are wrapped in
            // Nullable(...), except IndexColumn, which is always plain Int64. An unmapped type
            // throws.
            switch (dataType)
            {
                case DataSetFieldDataType.String:
                    if (!nullable)
                    {
                        return "String";
                    }
                    else
                    {
                        return "Nullable(String)";
                    }
                case DataSetFieldDataType.Numeric:
                    // A non-negative min picks the smallest unsigned type that fits max. For
                    // example, min 0 and max 300 give UInt16. If max is null, every lifted
                    // comparison is false, so the result is UInt64.
                    if (min != null && min >= 0)
                    {
                        return max <= 255 ? (nullable ? "Nullable(UInt8)" : "UInt8") :
                               max <= 65535 ? (nullable ? "Nullable(UInt16)" : "UInt16") :
                               max <= 4294967295 ? (nullable ? "Nullable(UInt32)" : "UInt32") : (nullable ? "Nullable(UInt64)" : "UInt64");
                    }
                    else if (min != null && min >= -128 && max <= 127)
                    {
                        return nullable ? "Nullable(Int8)" : "Int8";
                    }
                    else if (min != null && min >= -32768 && max <= 32767)
                    {
                        return nullable ? "Nullable(Int16)" : "Int16";
                    }
                    else if (min != null && min >= -2147483648 && max <= 2147483647)
                    {
                        return nullable ? "Nullable(Int32)" : "Int32";
                    }
                    else
                    {
                        return nullable ? "Nullable(Int64)" : "Int64";
                    }

                // Every Decimal field, including decimal and ClickHouseDecimal source columns, is
                // stored as Double.
                case DataSetFieldDataType.Decimal:

                    return nullable ? "Nullable(Double)" : "Double";

                case DataSetFieldDataType.DateTime:

                    return nullable ? "Nullable(DateTime)" : "DateTime";

                case DataSetFieldDataType.Date:

                    // Dates are stored as Date32, which ConvertClickhouseColumnDataType maps back
                    // to Date by its type string.
                    return nullable ? "Nullable(Date32)" : "Date32";

                case DataSetFieldDataType.Time:

                    // Time values have no separate column type and are stored as DateTime.
                    return nullable ? "Nullable(DateTime)" : "DateTime";

                case DataSetFieldDataType.Boolean:

                    return nullable ? "Nullable(Boolean)" : "Boolean";

                case DataSetFieldDataType.IndexColumn:
                    return "Int64";
                default:
                    throw new Exception("Realization for " + dataType.ToString() + " is not present");
            }
        }

        /// <summary>
        /// Checks the Data Warehouse connectivity.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns>
        ///   Key indicates whether the result is successful. Value contains the <see cref="Exception"/> if an error occurs.
        /// </returns>
        public override async Task<KeyValuePair<bool, Exception>> CheckDataWarehouseConnectivity(DataSource dataSource, CancellationToken cToken = default(CancellationToken))
        {
            // Works like CheckConnectivity, but builds the connection string from the saved data
            // source parameters. A failure is returned as a false result carrying the exception,
            // not thrown.
            try
            {

                string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

                var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken);
                try
                {
                    await connection.OpenAsync(cToken);
                    await connection.CloseAsync();
                    return new KeyValuePair<bool, Exception>(true, null);
                }
                finally
                {
                    if (connection != null)
                    {
                        await connection.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, Exception>(false, ex);
            }
        }
    }
}
