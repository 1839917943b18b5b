/*
 * File-backed source contract: it reports its supported FileExtensions, reads file parameters and
 * column names, and extracts rows by offset and limit or as streams. Settings arrive as IParameter
 * collections rather than as a DataSource, with the file name passed separately where one file is
 * meant. Package members handle several files together, merging their schemas and data.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers;

public interface IFileDataSource : IDataSource
{
	string[] FileExtensions { get; }
	Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true);
	Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit,string filename);
	Dictionary<string, string> GetFilesInfoInPath(string path);
	Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters);
	/// <summary>
	/// This overload returns, per key, a tuple of table name and base schema, and it can take an
	/// existing queryFieldDataDict.
	/// </summary>
	Task<Dictionary<string, (string TableName, QueryFieldData BaseSchema)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters, List<string> files, int columnIndex, Dictionary<string, QueryFieldData> queryFieldDataDict = null);
	string GetFilePath(IEnumerable<IParameter> parameters);
	Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName);
	/// <summary>
	/// firstFile and skipFirstRow are supplied by the caller, so the caller tracks which file of a
	/// package comes first.
	/// </summary>
	QueryData GetPackageQueryData(QueryData queryData, Dictionary<string, QueryFieldData> queryFieldDataDict, List<string> nameFieldFile, string filename, bool firstFile, bool skipFirstRow);
	Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default);
	Task<QueryResultStreaming> GetPackageQueryDataStreamedAsync(IEnumerable<IParameter> parameters, CancellationToken cToken = default);
	/// <summary>
	/// noCache and etl both default to false here.
	/// </summary>
	Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, CancellationToken cToken = default);
}
