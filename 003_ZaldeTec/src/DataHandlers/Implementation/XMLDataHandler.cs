/*
 * Loads a named table from an XML file and turns it into the program's query data: XMLHelper
 * parses the file text into a DataTable, each column becomes field metadata with a mapped data
 * type, and each row becomes a string array keyed by its position in the result. An optional
 * offset skips leading rows and an optional maximum stops reading early. The two query entry
 * points resolve the file path and table name from parameters, read from the first row, and wrap
 * the result as raw, uncached output. GetFileParameters lists the tables in a file so one can be
 * chosen, ExtractDataBulk pages through the same reader, and the streaming method reuses
 * GetQueryResult.
 */
using System.Data;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed class XMLDataHandler : AbstractFileHandler
{
    private const string FILE_COLUMN_NAME = "FileName";
    /// <summary>
    /// Key for the table parameter, shared by the parameter list and every lookup of the table name
    /// in the query methods.
    /// </summary>
    private const string TABLENAME_PARAMETER_NAME = "table_name";
    
    public override string[] FileExtensions => ["xml"];
    
    /// <summary>
    /// The whole file is read into memory on every call, even when only a page of rows is wanted.
    /// </summary>
    private async Task<QueryData> GetDataSourceFromFile(string filePath, string tableName, int? maxRows, int? offset)
    {
        var dataSource = new QueryData
        {
            FieldData = [],
            QueryResult = []
        };

        var xmlContent = await File.ReadAllTextAsync(filePath);
        var resultData = XMLHelper.ReadDataTableFromXML(xmlContent, tableName);
        
        foreach (DataColumn column in resultData.Columns)
        {
            var fieldData = new QueryFieldData
            {
                ColumnName = column.ColumnName,
                ColumnAlias = column.ColumnName,
                FieldType = DataSetFieldType.Column,
                DataType = ConvertTypeToDataSetFieldDataType(column.DataType),
            };
            
            dataSource.FieldData.Add(fieldData);
        }
        
        // Counts skipped rows separately from resultI, so result keys start at 0 whatever the
        // offset. With offset 10 and maxRows 5, rows 10 to 14 are stored under keys 0 to 4.
        var offsetCount = 0;
        var resultI = 0;

        foreach (DataRow row in resultData.Rows)
        {
            // A null or non-positive offset skips nothing, since offsetCount starts at 0.
            if (offset != null && offsetCount < offset)
            {
                offsetCount++;
                continue;
            }

            // Every cell is stored as text, whatever its column type; DBNull cells become empty
            // strings.
            dataSource.QueryResult.Add(resultI, row.ItemArray.Select(x => x.ToString()).ToArray());
            resultI++;
            
            // The limit is checked only after a row is added, so a maxRows of 0 or less is never
            // matched and every remaining row is returned.
            if (maxRows == null || dataSource.QueryResult.Count != maxRows)
                continue;
            
            break;
        }

        return dataSource;
    }
    
    private DataSetFieldDataType ConvertTypeToDataSetFieldDataType(Type type)
    {
        // Matches on the full type name; any type not listed, such as Single or Guid, is reported
        // as String.
        return type.ToString() switch
        {
            "System.String"   => DataSetFieldDataType.String,
            "System.Int16"    => DataSetFieldDataType.Numeric,
            "System.Int32"    => DataSetFieldDataType.Numeric,
            "System.Int64"    => DataSetFieldDataType.Numeric,
            "System.DateTime" => DataSetFieldDataType.DateTime,
            "System.DateOnly" => DataSetFieldDataType.Date,
            "System.Boolean"  => DataSetFieldDataType.Boolean,
            "System.Double"   => DataSetFieldDataType.Decimal,
            "System.Decimal"  => DataSetFieldDataType.Decimal,
            _ => DataSetFieldDataType.String
        };
    }

    public override DataSourceType Type => DataSourceType.XML;

    public override List<ParameterWithLocalization> GetDataSourceParameters()
    {
        return [
            new ParameterWithLocalization
            {
                Name = "file_name",
                LocalizedName = Localizer["FilePath"],
                Type = "file",
                Required = true,
            },
            new ParameterWithLocalization
            {
                Name = TABLENAME_PARAMETER_NAME,
                LocalizedName = Localizer["TableName"],
                Type = "text",
                Required = true,
            },
            new ParameterWithLocalization
            {
                Name = "is_shared",
                LocalizedName = Localizer["IsShared"],
                Type = "checkbox",
                Required = true,
            }
        ];
    }

    public override async Task<QueryResult?> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default)
    {
        var filePath = GetFilePath(dataSource.Parameters);
        // First throws if the parameters hold no table_name entry.
        var tableName = dataSource.Parameters.First(f => f.Name == TABLENAME_PARAMETER_NAME).Value;

        // Passes no offset, so results always begin at the table's first row; the query builder is
        // not applied.
        var result = await GetDataSourceFromFile(filePath, tableName, maxRows, null);

        return new QueryResult(result, null, FromCacheState.Raw);
    }

    public override async Task<QueryResult?> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, CancellationToken cToken = default)
    {
        var filePath = GetFilePath(parameters);
        var tableName = parameters.First(f => f.Name == TABLENAME_PARAMETER_NAME).Value;
        
        var result = await GetDataSourceFromFile(filePath, tableName, maxRows, null);
        
        return new QueryResult(result, null, FromCacheState.Raw);
    }

    public override async Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true)
    {
        var dict = new Dictionary<string, List<string>>();
        
        // Temp-folder files are resolved through FilesService; otherwise the given path is used
        // directly after double quotes are stripped from it.
        var xmlContent = await File.ReadAllTextAsync(fromTempFolder ? FilesService.GetTempFilePath(fileName) : fileName.Replace("\"", String.Empty));

        // The result holds a single key, the table parameter, listing the table names found in the
        // XML.
        dict[TABLENAME_PARAMETER_NAME] = XMLHelper.GetTableNamesFromXML(xmlContent);
        
        return OperationResult.Success(dict);
    }

    public override Task<QueryData?> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename)
    {
        var tableName = parameters.First(f => f.Name == TABLENAME_PARAMETER_NAME).Value;

        // Uses limit as the row cap and offset as rows to skip, so each bulk call reads one page
        // of the table.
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

    public override QueryData GetPackageQueryData(QueryData queryData, Dictionary<string, QueryFieldData> queryFieldDataDict, List<string> nameFieldFile, string filename,
        bool firstFile, bool skipFirstRow)
    {
        throw new NotImplementedException();
    }
    
    public override async Task<QueryResultStreaming?> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default)
    {
        // Called with no query and no row limit, so the full table is loaded before being wrapped
        // for streaming.
        QueryResult? qResult = await GetQueryResult(parameters, null, null, false, false, cToken);

        var fieldData = qResult.QueryData.FieldData.ToArray();
        var result = qResult.QueryData.QueryResult.Values;
        
        return new QueryResultStreaming(fieldData, result);
    }
}
