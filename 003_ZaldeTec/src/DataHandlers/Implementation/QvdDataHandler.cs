/*
 * Serves QVD files as a data source. Schema requests read only the file header and return column
 * metadata with MD5-hashed names and no rows. Bulk extraction and streaming open a QvdReader, kept
 * per file name in two instance fields, and turn every value into a string, with the column names
 * sent as the first row when reading starts at offset zero. A bulk page whose count differs from
 * the requested limit drops the cached reader. Package field data merges the columns of several
 * files into one dictionary keyed by original column name, where the first occurrence wins.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using System.Runtime.CompilerServices;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.QVD;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed class QvdDataHandler : AbstractFileHandler
{
    private const string FILE_COLUMN_NAME = "FileName";
    private static readonly CultureInfo CultureInfoRu = new("ru-RU");
    private static readonly CultureInfo CultureInfoEn = new("en-EN");
    /// <summary>
    /// The reader and its file name are set and cleared together, and a reader is reused only while
    /// calls keep naming the same file.
    /// </summary>
    private QvdReader? _qvdReader;
    private string? _qvdReaderFileName;

    public override string[] FileExtensions => ["qvd"];

    public override DataSourceType Type { get; } = DataSourceType.QVD;

    public override Task<QueryResult> GetDataSourceQueryResult(Database.Entities.DataSource dataSource, bool isDirect,
        QueryBuilders.QueryBuilder query, int? maxRows,
        bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default) =>
        GetQueryResult(dataSource.Parameters, query, maxRows, noCache, etl, cToken);

#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Returns the schema with hashed names and zero rows; query and maxRows do not change the
    /// result.
    /// </summary>
    public override Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters,
        QueryBuilders.QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false,
        CancellationToken cToken = default)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        return GetQueryResultAsync();

        async Task<QueryResult> GetQueryResultAsync()
        {
            var schema = await QvdFile.ReadSchemaAsync(GetFilePath(parameters), cToken);
            var queryData = CreateSchemaOnlyQueryData(schema, true);

            return new QueryResult(queryData, executedQueryString: null, fromCacheState: FromCacheState.Raw);
        }
    }

    /// <summary>
    /// The file_name value is later read by the package overload of GetPackageQueryFieldData to
    /// find the files.
    /// </summary>
    public override List<ParameterWithLocalization> GetDataSourceParameters() =>
    [
        new()
        {
            Name = "file_name",
            LocalizedName = Localizer["FilePath"],
            Type = "file",
            Required = true
        },

        new()
        {
            Name = "is_shared",
            LocalizedName = Localizer["IsShared"],
            Type = "checkbox",
            Required = true
        }
    ];

    /// <summary>
    /// On success the dictionary is always empty; only existence and extension are checked.
    /// </summary>
    public override Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName,
        bool fromTempFolder = true)
    {
        var columns = new Dictionary<string, List<string>>();
        // Outside the temp folder, double quotes are stripped, so a quoted path such as
        // "\"data.qvd\"" becomes data.qvd.
        var filePath = fromTempFolder
            ? FilesService.GetTempFilePath(fileName)
            : fileName.Replace("\"", string.Empty);

        // A missing file throws instead of returning an error result, unlike a wrong extension.
        if (!File.Exists(filePath))
            throw new FileNotFoundException();

        // The comparison is case-insensitive through ToLower, so ".QVD" passes.
        if (Path.GetExtension(filePath).ToLower() != ".qvd")
        {
            return Task.FromResult<IOperationResult<Dictionary<string, List<string>>>>(OperationResult
                .Error<Dictionary<string, List<string>>>(new ArgumentException(Localizer["ExtensionRequired", "QVD"]
                    .ToString())));
        }

        return Task.FromResult<IOperationResult<Dictionary<string, List<string>>>>(OperationResult.Success(columns));
    }

    public override async Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit,
        string filename)
    {
        var reader = await GetReaderAsync(filename, default);
        // At offset 0 the header row counts toward limit, so a limit of 100 yields the header plus
        // 99 data rows.
        var baseData = CreateRowsQueryData(reader.Schema, ReadLegacyRowsAsStrings(reader, offset, limit), limit);

        // When the result count differs from limit, the cached reader for this file is dropped, so
        // the next call opens the file again.
        if (baseData.QueryResult.Count != limit)
            ResetReaderCache(filename);

        return baseData;
    }

    /// <summary>
    /// Seeded entries carry an empty file name. TryAdd keeps the first entry for a key, so seeds
    /// outrank file columns and a column found in two files stays tied to the first file. Keys are
    /// original names, while ColumnName and ColumnAlias are hashed.
    /// </summary>
    public override async Task<Dictionary<string, (string, QueryFieldData)>>
        GetPackageQueryFieldData(IEnumerable<IParameter> parameters /* parameters not used */,
            List<string>? files, int columnIndex /* columnIndex not used */,
            Dictionary<string, QueryFieldData>? queryFieldDataDict = null)
    {
        // Null files throws ArgumentNullException, although the other arguments may be null or
        // unused.
        ArgumentNullException.ThrowIfNull(files);

        var queryFieldDataDictWithFileName = new Dictionary<string, (string fileName, QueryFieldData queryFieldData)>();

        if (queryFieldDataDict != null)
        {
            foreach (var kvp in queryFieldDataDict)
                queryFieldDataDictWithFileName.TryAdd(kvp.Key, (string.Empty, kvp.Value));
        }

        foreach (var file in files)
        {
            var schema = await QvdFile.ReadSchemaAsync(file);

            foreach (var column in schema.Columns)
            {
                queryFieldDataDictWithFileName.TryAdd(column.Name, (file, new QueryFieldData
                {
                    ColumnName = ColumnNameHasher.HashColumnNameToMd5(column.Name),
                    ColumnAlias = ColumnNameHasher.HashColumnNameToMd5(column.Name),
                    FieldType = DataSetFieldType.Column,
                    DataType = DataSetFieldDataType.String
                }));
            }
        }

        return queryFieldDataDictWithFileName;
    }

    public override async Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(
        IEnumerable<IParameter> parameters)
    {
        // First throws if no parameter is named file_name; the keys of GetFilesInfoInPath become
        // the file list.
        var filesInfo = GetFilesInfoInPath(parameters.First(f => f.Name == "file_name").Value).Keys.ToList();
        // The FileName column is seeded unhashed, unlike the file columns added later.
        var queryFieldDataDict = new Dictionary<string, QueryFieldData>
        {
            {
                FILE_COLUMN_NAME, new QueryFieldData
                {
                    ColumnName = FILE_COLUMN_NAME,
                    ColumnAlias = FILE_COLUMN_NAME,
                    FieldType = DataSetFieldType.Column,
                    DataType = DataSetFieldDataType.String
                }
            }
        };

        var fieldsInfo = await GetPackageQueryFieldData(parameters, filesInfo, default, queryFieldDataDict);

        // The file names attached by the other overload are dropped here.
        return fieldsInfo.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Item2);
    }

    public override async Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters,
        string? fileName)
    {
        // Names are returned in schema order and unhashed, in contrast to the field data.
        var schema = await QvdFile.ReadSchemaAsync(fileName!);
        return schema.Columns.Select(column => column.Name).ToList();
    }

    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(
        IEnumerable<IParameter> parameters,
        string filename, CancellationToken cToken = default)
    {
        var reader = await GetReaderAsync(filename, cToken);

        var fieldData = CreateFieldData(reader.Schema);
        // The read starts at offset 0 with no limit, so the header row comes first; Cast works
        // because a string[] is an object[] through array covariance.
        var records = ReadLegacyRowsAsStrings(reader, 0, null, cToken).Cast<object[]>();

        return new QueryResultStreaming(fieldData, records);
    }

    private async Task<QvdReader> GetReaderAsync(string filename, CancellationToken cToken)
    {
        // A new file name or an empty cache opens the file; the same name returns the same reader
        // instance.
        if (_qvdReader == null || _qvdReaderFileName != filename)
        {
            _qvdReader = await QvdFile.OpenAsync(filename, cToken);
            _qvdReaderFileName = filename;
        }

        return _qvdReader;
    }

    private void ResetReaderCache(string filename)
    {
        // A reset for a different file leaves the cached reader in place.
        if (_qvdReaderFileName != filename)
            return;

        _qvdReader = null;
        _qvdReaderFileName = null;
    }

    private static QueryData CreateSchemaOnlyQueryData(QvdSchema schema, bool hashColumnNames)
    {
        var queryData = new QueryData(0, schema.Columns.Count);
        queryData.FieldData.AddRange(CreateFieldData(schema, hashColumnNames));
        return queryData;
    }

    private static QueryData CreateRowsQueryData(QvdSchema schema, IEnumerable<string[]> rows, int expectedRowCount)
    {
        // A non-positive row count becomes 0, and rows are stored by position in read order.
        var queryData = new QueryData(expectedRowCount > 0 ? expectedRowCount : 0, schema.Columns.Count);
        var rowIndex = 0;
        foreach (var row in rows)
        {
            queryData.QueryResult[rowIndex] = row;
            rowIndex++;
        }

        queryData.FieldData.AddRange(CreateFieldData(schema));
        return queryData;
    }

    /// <summary>
    /// Every column is typed String because FormatLegacyValue turns all values into text.
    /// </summary>
    private static QueryFieldData[] CreateFieldData(QvdSchema schema, bool hashColumnNames = true)
    {
        var fieldData = new QueryFieldData[schema.Columns.Count];
        for (var index = 0; index < schema.Columns.Count; index++)
        {
            var column = schema.Columns[index];
            var displayName = column.Name;
            var columnName = hashColumnNames
                ? ColumnNameHasher.HashColumnNameToMd5(displayName)
                : displayName;

            fieldData[index] = new QueryFieldData
            {
                ColumnName = columnName,
                ColumnAlias = columnName,
                FieldType = DataSetFieldType.Column,
                DataType = DataSetFieldDataType.String
            };
        }

        return fieldData;
    }

    private static IEnumerable<string[]> ReadLegacyRowsAsStrings(QvdReader reader, int offset, int? limit,
        CancellationToken cToken = default)
    {
        // Position 0 belongs to the header, so data offsets shift down by one. For example, offset
        // 5 reads data from 4 with no header, and offset 0 with limit 10 emits the header then
        // reads 9 data rows. A null limit stays unlimited. The iterator is lazy, so nothing is
        // read until it is enumerated.
        var includeHeader = offset == 0;
        var dataOffset = Math.Max(offset - 1, 0);
        int? dataLimit = limit;
        if (includeHeader && dataLimit != null)
            dataLimit = Math.Max(dataLimit.Value - 1, 0);

        if (includeHeader)
        {
            yield return reader.Schema.Columns.Select(column => column.Name).ToArray();
        }

        foreach (var row in reader.ReadRows(new QvdReadOptions(dataOffset, dataLimit), cToken))
        {
            yield return row.Select(FormatLegacyValue).ToArray();
        }
    }

    private static string FormatLegacyValue(object? value)
    {
        // Null becomes an empty string. Doubles use CultureInfoEn, while integers, dates, times
        // and any other IFormattable use CultureInfoRu; remaining types fall back to ToString.
        return value switch
        {
            null => string.Empty,
            string text => text,
            int intValue => intValue.ToString(CultureInfoRu),
            long longValue => longValue.ToString(CultureInfoRu),
            double doubleValue => doubleValue.ToString(CultureInfoEn),
            DateOnly dateOnly => dateOnly.ToString(CultureInfoRu),
            TimeOnly timeOnly => timeOnly.ToString(CultureInfoRu),
            DateTime dateTime => dateTime.ToString(CultureInfoRu),
            IFormattable formattable => formattable.ToString(null, CultureInfoRu),
            _ => value.ToString() ?? string.Empty
        };
    }
}
