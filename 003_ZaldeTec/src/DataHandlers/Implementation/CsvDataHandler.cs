/*
 * Reads delimited text files into row-indexed string tables in which every column is typed as a
 * string and named Column1, Column2 and so on. GetQueryResult, ExtractDataBulk and
 * GetQueryResultStreamedAsync each take the column count from the first record and store that
 * record as row 0, so any header line is returned as data. GetNameColumnFromFile and the package
 * overloads use that first row as field names. The package overloads merge the names from several
 * files into one column map, and the parameter methods supply and store the delimiter that all the
 * readers use.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed class CsvDataHandler : AbstractFileHandler
{
  private const string DELIMITER_PARAMETER_NAME = "delimiter";
  private const string FILE_COLUMN_NAME = "FileName";

  public override string[] FileExtensions => ["csv"];

  public override DataSourceType Type => DataSourceType.CSV;

  /// <summary>
  /// The "file_name" and delimiter names given here are the keys that the reading methods later
  /// look up with First, which throws if either is absent.
  /// </summary>
  public override List<ParameterWithLocalization> GetDataSourceParameters()
    => new List<ParameterWithLocalization>()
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
        Name = DELIMITER_PARAMETER_NAME,
        LocalizedName = Localizer["Delimiter"],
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

  public override Task<QueryResult> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows,
    bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default)
    => GetQueryResult(dataSource.Parameters, query, maxRows, noCache, etl, cToken);

  public override async Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows,
    bool noCache = false, bool etl = false, CancellationToken cToken = default)
  {
    var filePath = GetFilePath(parameters);
    var delimiter = parameters.First(f => f.Name == DELIMITER_PARAMETER_NAME).Value;

    // The stream is opened for asynchronous reads, and other readers can still open the file while
    // it is read.
    var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
    await using var _ = stream;

    using var reader = new StreamReader(stream);

    // Setting BadDataFound and MissingFieldFound to null turns off CsvHelper's bad-data and
    // missing-field handlers, so a short row makes GetField return null, which becomes an empty
    // string below.
    using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
    {
      Delimiter = delimiter,
      BadDataFound = null,
      MissingFieldFound = null,
      BufferSize = 81920
    });

    await csv.ReadAsync();
    // The width is fixed by the first record: later rows with more fields are cut to colCount and
    // shorter ones are padded with empty strings.
    var colCount = csv.Parser.Count;
    
    // When maxRows is null, 1000 is passed to QueryData and the loop below has no row limit.
    var result = new QueryResult(new QueryData(maxRows ?? 1000, colCount), null, FromCacheState.Raw);

    if (colCount is 0)
      return result;

    var values = new string[colCount];
    for (var i = 0; i < colCount; i++)
    {
      var columnName = $"Column{i + 1}";
      result.QueryData.FieldData.Add(
        new QueryFieldData()
        {
          ColumnName = columnName,
          ColumnAlias = columnName,
          FieldType = DataSetFieldType.Column,
          DataType = DataSetFieldDataType.String
        });
      var val = GetNormalizedValue(csv.GetField(i) ?? string.Empty);
      values[i] = val;
    }
    result.QueryData.QueryResult.Add(0, values);

    var index = 1;
    // ReadAsync runs before the limit test. With maxRows = 3, rows 0, 1 and 2 are stored, one more
    // record is read, then the loop stops at index 3.
    while (await csv.ReadAsync() && (!maxRows.HasValue || index < maxRows.Value))
    {
      var indexValues = new string[colCount];
      for (var i = 0; i < colCount; i++)
      {
        var val = GetNormalizedValue(csv.GetField(i) ?? string.Empty);
        indexValues[i] = val;
      }
      result.QueryData.QueryResult.Add(index, indexValues);
      index += 1;
    }

    return result;
  }

  public override List<Database.Entities.DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters,
    IEnumerable<Database.Entities.DataSourceParameter>? previousParameters = null)
  {
    var dataSourceParameters = fieldParameters.Select(
        s => new Database.Entities.DataSourceParameter()
        {
          Name = s.Key,
          Value = s.Value
        })
      .ToList();
    dataSourceParameters.Add(GetCurrentCultureParameter());
    
    var delimiterParameter = dataSourceParameters
      .First(f => f.Name == DELIMITER_PARAMETER_NAME);
    // A delimiter typed as the two characters backslash and t is stored as a real tab character.
    delimiterParameter.Value = delimiterParameter.Value.Replace("\\t", "\t");

    return dataSourceParameters;
  }

  public override Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true)
  {
    var fileParameters = new Dictionary<string, List<string>>();

    // For a path that is not in the temp folder, double quotes are removed, for example from a
    // pasted quoted path.
    var path = fromTempFolder
      ? FilesService.GetTempFilePath(fileName)
      : fileName.Replace("\"", string.Empty);

    if (!File.Exists(path))
      throw new FileNotFoundException();

    // The extension is lower-cased first, so ".CSV" passes.
    if (Path.GetExtension(path).ToLower() != ".csv")
      throw new ArgumentException(Localizer["ExtensionRequired", "CSV"].ToString());

    // Only these three delimiters are offered. A tab delimiter can still be entered as text and is
    // converted in PrepareDataSourceDatabaseParameters.
    fileParameters[DELIMITER_PARAMETER_NAME] = new List<string>() { ",", ";", "|" };

    return Task.FromResult<IOperationResult<Dictionary<string, List<string>>>>(OperationResult.Success(fileParameters));
  }

  public override Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename)
  {
    var delimiter = parameters.First(f => f.Name == DELIMITER_PARAMETER_NAME).Value;

    using var reader = new StreamReader(filename);
    using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
    {
      Delimiter = delimiter,
      BadDataFound = null
    });

    // The offset counts raw records, so with offset 0 the first row returned is the file's first
    // line.
    for (int i = 0; i < offset; i++) csv.Read();

    int index = 0;
    csv.Read();
    var colCount = csv.Parser.Count;
    
    var result = new QueryData(limit, colCount);
    if (colCount is 0)
      return Task.FromResult(result);
    
    var values = new string[colCount];
    for (var i = 0; i < colCount; i++)
    {
      var columnName = $"Column{i + 1}";
      result.FieldData.Add(
        new QueryFieldData()
        {
          ColumnName = columnName,
          ColumnAlias = columnName,
          FieldType = DataSetFieldType.Column,
          DataType = DataSetFieldDataType.String
        });
      var val = GetNormalizedValue(csv.GetField(i) ?? string.Empty);
      values[i] = val;
    }
    result.QueryResult.Add(index, values);
    index += 1;

    // The first row has already used index 0, so limit 1 returns just that row, which is how
    // callers read the header line alone.
    while (csv.Read() && index < limit)
    {
      var indexValues = new string[colCount];

      for (var i = 0; i < colCount; i++)
      {
        var record = GetNormalizedValue(csv.GetField(i) ?? string.Empty);
        indexValues[i] = record;
      }

      result.QueryResult.Add(index, indexValues);
      index += 1;
    }
    
    return Task.FromResult(result);
  }

  /// <summary>
  /// Only the file's first line is read, and duplicate names in it are handled by
  /// NamingHelper.ResolveFieldsNamesDuplicates.
  /// </summary>
  public override async Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName)
    => NamingHelper.ResolveFieldsNamesDuplicates((await ExtractDataBulk(parameters, 0, 1, fileName))
      .QueryResult
      .Values
      .ToList()[0])
      .ToList();

  /// <summary>
  /// Entries already in queryFieldDataDict keep their data and get an empty file name. Each file's
  /// header names are added in file order, and a name already present keeps its first file.
  /// columnIndex only grows when a name is added. Example: start 1, file A has x and y, file B has
  /// y and z, giving x as Column1 and y as Column2 from A, then z as Column3 from B.
  /// </summary>
  public override async Task<Dictionary<string, (string, QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters,
    List<string> files, int columnIndex,
    Dictionary<string, QueryFieldData>? queryFieldDataDict = null)
  {
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    
    var queryFieldDataDictWithFileName = new Dictionary<string, (string, QueryFieldData)>();

    if (queryFieldDataDict is not null)
    {
      foreach (var kvp in queryFieldDataDict)
      {
        queryFieldDataDictWithFileName.TryAdd(kvp.Key, (string.Empty, kvp.Value));
      }
    }

    var queryFieldDataList = new List<(string file, string f)>();

    foreach (var file in files)
    {
      foreach (var f in NamingHelper.ResolveFieldsNamesDuplicates((await ExtractDataBulk(parameters, 0, 1, file)).QueryResult.Values.ToList()[0]))
      {
        queryFieldDataList.Add((file, f));
      }
    }

    foreach (var pair in queryFieldDataList)
    {
      var file = pair.file;
      var f = pair.f;
      var columnName = $"Column{columnIndex}";

      var columnFieldData = new QueryFieldData()
      {
        ColumnName = columnName,
        ColumnAlias = columnName,
        FieldType = DataSetFieldType.Column,
        DataType = DataSetFieldDataType.String
      };

      if (queryFieldDataDictWithFileName.TryAdd(f, (file, columnFieldData)))
      {
        columnIndex += 1;
      }
    }

    return queryFieldDataDictWithFileName;
  }

  public override async Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters)
  {
    // Every file found under the stored path becomes one input to the merge. "FileName" is seeded
    // first, so a header with that name in any file is skipped.
    var files = GetFilesInfoInPath(parameters.First(f => f.Name == "file_name").Value)
      .Keys
      .ToList();

    var queryFieldDataDict = new Dictionary<string, QueryFieldData>
    {
      {
        FILE_COLUMN_NAME,
        new QueryFieldData()
        {
          ColumnName = FILE_COLUMN_NAME,
          ColumnAlias = FILE_COLUMN_NAME,
          FieldType = DataSetFieldType.Column,
          DataType = DataSetFieldDataType.String
        }
      }
    };

    return (await GetPackageQueryFieldData(parameters, files, 1, queryFieldDataDict))
      .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Item2);
  }

  /// <summary>
  /// A space is inserted after a backslash that comes before a quote: a\'b becomes a\ 'b, and a\"b
  /// becomes a\ "b.
  /// </summary>
  private static string GetNormalizedValue(string value)
    => value
      .Replace("\\\'", "\\ '")
      .Replace("\\\"", "\\ \"");

  private static string GetNormalizedNullableValue(object? value)
    => value is not null 
      ? GetNormalizedValue(value.ToString()!) 
      : string.Empty;

  private QueryFieldData[] GetDefaultFieldsData(int columnsCount)
  {
    var columns = new QueryFieldData[columnsCount];
    for (var i = 0; i < columnsCount; i++)
    {
      var columnName = $"Column{i + 1}";
      var columnFieldData = new QueryFieldData()
      {
        ColumnName = columnName,
        ColumnAlias = columnName,
        FieldType = DataSetFieldType.Column,
        DataType = DataSetFieldDataType.String
      };
      columns[i] = columnFieldData;
    }
    return columns;
  }

  /// <summary>
  /// Short rows are padded to expectedLength with empty strings in a new array. Rows that are long
  /// enough are normalized in place and keep their own length. Example: ["a"] with 3 gives ["a",
  /// "", ""].
  /// </summary>
  private string[] GetRowIncreasedLengthNormalizedNullableValues(string[] rowToCheck, int expectedLength)
  {
    var correctedRow = rowToCheck.Length < expectedLength ? new string[expectedLength] : rowToCheck;
    for (var i = 0; i < correctedRow.Length; i++)
    {
      var val = i < rowToCheck.Length ? rowToCheck[i] : null;
      correctedRow[i] = GetNormalizedNullableValue(val);
    }

    return correctedRow;
  }

  public override Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default)
  {
    var delimiter = parameters.First(f => f.Name == DELIMITER_PARAMETER_NAME).Value;

    // The reader and the CsvReader stay open after this method returns, because the rows are read
    // lazily as the result is enumerated.
    var reader = new StreamReader(filename);

    var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
    {
      Delimiter = delimiter,
      BadDataFound = null
    });

    csv.Read();
    var countFields = csv.Parser.Count;

    // The first record is read here to count the fields, so it is put back in front of the
    // remaining records with Concat and is not lost.
    var result = new QueryResultStreaming(GetDefaultFieldsData(csv.Parser.Count), new[] { csv.GetRow() }.Concat(csv.AsEnumerable())
        .Select(row => GetRowIncreasedLengthNormalizedNullableValues(row, countFields)));

    // Passing the reader and the CsvReader to the result ties their disposal to it.
    result.AttachDisposables([csv, reader]);

    return Task.FromResult(result);
  }
}
