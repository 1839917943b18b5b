using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// File-backed data source. The same parameters drive single-file reads and package reads that span
/// several files.
/// </summary>
public interface IFileDataSource : IDataSource
{
    /// <summary>
    /// Declared as a property, so every implementation must list the extensions it accepts.
    /// </summary>
    public string[] FileExtensions { get; }
    /// <summary>
    /// The result wraps a nullable dictionary, so a successful call can still return no parameters.
    /// fromTempFolder defaults to true, so callers reading from elsewhere must pass false.
    /// </summary>
    Task<IOperationResult<Dictionary<string, List<string>>?>> GetFileParameters(string fileName, bool fromTempFolder = true);
    /// <summary>
    /// offset and limit page through the single file named by filename.
    /// </summary>
    Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename);
    Dictionary<string, string> GetFilesInfoInPath(string path);
    Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters);

    /// <summary>
    /// Each entry pairs a string with its field data. The optional queryFieldDataDict defaults to
    /// null.
    /// </summary>
    Task<Dictionary<string, (string, QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters,
        List<string> files, int columnIndex, Dictionary<string, QueryFieldData>? queryFieldDataDict = null);

    string GetFilePath(IEnumerable<IParameter> parameters);
    Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName);
    /// <summary>
    /// firstFile and skipFirstRow are passed per file, so the caller tracks which file of the
    /// package is being read.
    /// </summary>
    QueryData GetPackageQueryData(QueryData queryData, Dictionary<string, QueryFieldData> queryFieldDataDict, List<string> nameFieldFile, string filename, bool firstFile, bool skipFirstRow);

    /// <summary>
    /// Асинхронно получает стримом результат работы запроса - дополнительно к данным содержит информацию о доступных агрегациях, информацию о типах данных
    /// Это полноценный статус запроса, в котором содержится все то, что было бы доступно при обычном получении данных из БД. По сути это легковесный аналог QueryResult
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="filename"></param>
    /// <returns></returns>
    Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename,
        CancellationToken cToken = default);

    /// <summary>
    /// Асинхронно получает стримом результат работы запроса - дополнительно к данным содержит информацию о доступных агрегациях, информацию о типах данных
    /// Это полноценный статус запроса, в котором содержится все то, что было бы доступно при обычном получении данных из БД. По сути это легковесный аналог QueryResult
    /// Кроме этого для PackageQueryDataDto доступны данные из каждого файла
    /// </summary>
    /// <param name="parameters"></param>
    /// <returns></returns>
    Task<QueryResultStreaming> GetPackageQueryDataStreamedAsync(IEnumerable<IParameter> parameters,
        CancellationToken cToken = default);
    
    /// <summary>
    /// Запрос к Excel файлу часто не будет сходиться с другими запросами, особенно, если будут фильтры, так как таблицы Excel не умеют делать левое соединение с другим файлом
    /// </summary>
    /// <param name="parameters">
    /// Названия параметров совпадают с названиями параметров в файле DataSource.json. FileName: название файла
    /// </param>
    /// <param name="query"></param>
    /// <param name="maxRows"></param>
    /// <param name="noCache"></param>
    /// <param name="etl"></param>
    /// <returns></returns>
    Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows,
        bool noCache = false, bool etl = false, CancellationToken cToken = default);
}
