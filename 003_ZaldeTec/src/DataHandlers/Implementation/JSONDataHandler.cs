/*
 * Reads JSON files as tabular data sources. On each call the whole file is read into memory,
 * JsonElementHelper turns the named table into a DataTable, and its columns become field metadata
 * while its rows become string arrays keyed by row position. GetQueryResult and the streaming
 * method read the path resolved from the parameters, and ExtractDataBulk reads a caller-given file
 * with an offset and a limit. GetFileParameters lists the table names a caller can pick as the
 * table_name value. The package-related members throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed class JSONDataHandler : AbstractFileHandler
{
    private const string FILE_COLUMN_NAME = "FileName";
    /// <summary>
    /// This one key names the parameter offered in GetDataSourceParameters, is looked up in
    /// GetQueryResult and ExtractDataBulk, and keys the table list returned by GetFileParameters,
    /// so all four stay in step through it.
    /// </summary>
    private const string TABLENAME_PARAMETER_NAME = "table_name";

    public override string[] FileExtensions => new string[] { "json" };

    /// <summary>
    /// Shared by GetQueryResult and ExtractDataBulk, with a null offset meaning start at the first
    /// row and a null maxRows meaning no row limit.
    /// </summary>
    private async Task<QueryData> GetDataSourceFromFile(string filePath, string tableName, int? maxRows, int? offset)
    {
        var queryData = new QueryData
        {
            FieldData = new List<QueryFieldData>(),
            QueryResult = new()
        };

        var dataTable = JsonElementHelper.ReadDataTableFromJSON(await File.ReadAllTextAsync(filePath), tableName);

        foreach (DataColumn column in dataTable.Columns)
        {
            // The column name also serves as its alias, and the CLR type of the DataTable column
            // decides the reported data type.
            var qfd = new QueryFieldData
            {
                ColumnName = column.ColumnName,
                ColumnAlias = column.ColumnName,
                FieldType = DataSetFieldType.Function,
                DataType = ConvertTypeToDataSetFieldDataType(column.DataType)
            };

            queryData.FieldData.Add(qfd);
        }

        // j counts skipped rows and c numbers the stored rows, so result keys restart at 0 after
        // the offset. For example, with offset 2, maxRows 3 and 10 rows, rows 0 and 1 are skipped
        // and rows 2 to 4 are stored under keys 0 to 2.
        var j = 0;
        var c = 0;
        foreach (DataRow row in dataTable.Rows)
        {
            if (offset != null && j < offset)
            {
                j++;
                continue;
            }

            // Every cell is stored as text, so the typed values survive only as the DataType
            // recorded in FieldData.
            queryData.QueryResult.Add(c, row.ItemArray.Select(x => x.ToString()).ToArray());
            c++;

            // The limit is checked only after a row has been added, so at least one row is stored
            // whenever any remain past the offset.
            if (maxRows != null && queryData.QueryResult.Count == maxRows.Value)
                break;
        }

        return queryData;
    }

    /// <summary>
    /// Matches on the full type name. Int64 gives Numeric and Double gives Decimal, while any type
    /// not listed, such as Single or Guid, falls back to String.
    /// </summary>
    private DataSetFieldDataType ConvertTypeToDataSetFieldDataType(System.Type type)
    {
        switch (type.ToString())
        {
            case "System.String":
                return DataSetFieldDataType.String;
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
                return DataSetFieldDataType.Numeric;
            case "System.DateTime":
                return DataSetFieldDataType.DateTime;
            case "System.DateOnly":
                return DataSetFieldDataType.Date;
            case "System.Boolean":
                return DataSetFieldDataType.Boolean;
            case "System.Double":
            case "System.Decimal":
                return DataSetFieldDataType.Decimal;
            default:
                return DataSetFieldDataType.String;
        }
    }

    public override DataSourceType Type => DataSourceType.JSON;

    public override List<ParameterWithLocalization> GetDataSourceParameters() => new()
    {
        new()
        {
            Name = "file_name",
            LocalizedName = Localizer["FilePath"],
            Type = "file",
            Required = true
        },
        new()
        {
            Name = TABLENAME_PARAMETER_NAME,
            LocalizedName = Localizer["TableName"],
            Type = "text",
            Required = true
        },
        new()
        {
            Name = "is_shared",
            LocalizedName = Localizer["IsShared"],
            Type = "checkbox",
            Required = true
        }
    };

    public override Task<QueryResult> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string userName = null, CancellationToken cToken = default)
    {
        // Forwards the data source's stored parameters, so only those parameters, the query and
        // the row limit reach the shared read path.
        return GetQueryResult(dataSource.Parameters, query, maxRows, noCache, etl, cToken);
    }

    public override async Task<QueryResult> GetQueryResult(
        IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows,
        bool noCache = false, bool etl = false, CancellationToken cToken = default)
    {
        var filePath = GetFilePath(parameters);

        // First throws InvalidOperationException when no table_name parameter is present.
        var tableName = parameters.First(f => f.Name == TABLENAME_PARAMETER_NAME).Value;

        // The offset is left null, so reading always starts at the first row of the table.
        var queryResult = await GetDataSourceFromFile(filePath, tableName, maxRows, default);

        return new QueryResult(queryResult, null, FromCacheState.Raw);
    }

    public override async Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true)
    {
        var result = new Dictionary<string, List<string>>();

        // With fromTempFolder the name is resolved through the temp folder, otherwise it is used
        // as a path with double quotes removed. The read sits outside the try, so I/O failures
        // surface as exceptions and not as an error result.
        var jsonFile = await File.ReadAllTextAsync(fromTempFolder ? FilesService.GetTempFilePath(fileName) : fileName.Replace("\"", String.Empty));

        try
        {
            result[TABLENAME_PARAMETER_NAME] = JsonElementHelper.GetTableNamesFromJson(jsonFile);
        }
        catch (Exception ex)
        {
            // A parse failure becomes an error result whose message joins the localized text with
            // the exception's message.
            return OperationResult.Error<Dictionary<string, List<string>>>(new ArgumentException(Localizer["JsonIsInvalid"].ToString() + " " + ex.Message));
        }

        return OperationResult.Success(result);
    }

    public override Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename)
    {
        var tableName = parameters.First(f => f.Name == TABLENAME_PARAMETER_NAME).Value;

        // The file path comes from the caller here, while only the table name is taken from the
        // parameters.
        return GetDataSourceFromFile(filename, tableName, limit, offset);
    }

    public override Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName)
    {
        throw new NotImplementedException();
    }

    public override Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters)
    {
        throw new NotImplementedException();
    }
    public override Task<Dictionary<string, (string, QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters, List<string> files, int columnIndex, Dictionary<string, QueryFieldData> queryFieldDataDict = null)
    {
        throw new NotImplementedException();
    }
    public override QueryData GetPackageQueryData(QueryData queryData, Dictionary<string, QueryFieldData> queryFieldDataDict, List<string> nameFieldFile, string filename, bool firstFile, bool skipFirstRow)
    {
        throw new NotImplementedException();
    }

    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default)
    {
        // Passing a null maxRows loads the entire table before the streaming result is built, so
        // all rows are in memory at once.
        var queryResult = await GetQueryResult(parameters, null, null, false, false, cToken);

        var fieldResult = queryResult.QueryData.FieldData.ToArray();

        var rowsResult = queryResult.QueryData.QueryResult.Values;

        return new QueryResultStreaming(fieldResult, rowsResult);
    }
}
