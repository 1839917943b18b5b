/*
 * Serves as the base for data sources that read files. It turns name/value parameters into a file
 * path: shared paths are used as given, others go through the temp folder. A wildcard path is
 * expanded to the files that match it, and those files are either streamed directly or merged into
 * one "package" result. Subclasses supply the per-file work: package headers, each file's column
 * names, and its streamed or bulk rows. Query transformations pass through untouched, and
 * parameters round-trip unchanged as name/value pairs.
 */
using System.Globalization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;

using ZaldeTec.Core.Infrastructure.Helpers.Collections;
namespace ZaldeTec.DataHandlers {
    public abstract class AbstractFileHandler : AbstractDataHandler, IFileDataSource {

        /// <summary>
        /// Header name whose column in GetPackageQueryData is filled with the file's name after its
        /// last backslash, not with file data.
        /// </summary>
        private const string FILE_COLUMN_NAME = "FileName";
        /// <summary>
        /// When left null, GetFilesInfoInPath applies no extension filter.
        /// </summary>
        public virtual string[] FileExtensions => default;
 
        public override DataSourceCategory DataSourceCategory => DataSourceCategory.File;

        /// <summary>
        /// ToDictionary throws on duplicate parameter names, and isNeedPassword has no effect here.
        /// </summary>
        public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false) {
            return dataSourceParameters.ToDictionary(k => k.Name, v => v.Value);
        }

        public override Task<QueryBuilder> ConstructQueryByTransformations(QueryBuilder baseQuery, DataSource dataSource, List<DataSetFieldViewModel> fields, List<DataSetTransformationViewModel> transformations, string connectionString = null, bool needCheck = true, CancellationToken cToken = default) {
            return Task.FromResult(baseQuery);
        }

        /// <summary>
        /// First throws when no "file_name" parameter exists, and bool.Parse throws on any
        /// "is_shared" value other than true/false. Without a true flag the name is resolved
        /// through the temp folder.
        /// </summary>
        public string GetFilePath(IEnumerable<IParameter> parameters) {
            var filename = parameters.First(f => f.Name == "file_name").Value;
            var isShared = false;
            var isSharedParameter = parameters.FirstOrDefault(f => f.Name == "is_shared");
            if (isSharedParameter != null) {
                isShared = bool.Parse(isSharedParameter.Value);
            }

            return isShared ? filename : FilesService.GetTempFilePath(filename);
        }
        /// <summary>
        /// Returns each matching full path mapped to its last write time in UTC, formatted with the
        /// invariant culture.
        /// </summary>
        public virtual Dictionary<string, string> GetFilesInfoInPath(string path) {
            var files = new Dictionary<string, string>();
            // The extension test is a substring match anywhere in the path, so ".csv" also passes
            // "a.csv.bak". A path with no listed extension yields an empty result.
            if (FileExtensions != default && !FileExtensions.Any<string>(x => path.Contains(x, StringComparison.OrdinalIgnoreCase))) {
                return files;
            }
            path = path.Trim('\"');
            // '#' becomes the single-character wildcard '?', so "report_#.csv" matches
            // "report_1.csv" and "report_A.csv".
            path = path.Contains('#') ? path.Replace('#', '?') : path;

            var folderName = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so the search falls back to the separator
            // character as the folder.
            if (string.IsNullOrEmpty(folderName)) {
                folderName = Path.DirectorySeparatorChar.ToString();
            }
            var filePattern = Path.GetFileName(path);
            // Directory.GetFiles treats '*' and '?' in the pattern as wildcards and throws if the
            // folder does not exist.
            var regExFiles = System.IO.Directory.GetFiles(folderName, filePattern);
            foreach (var filePath in regExFiles) {
                var file = new FileInfo(filePath);
                files.Add(filePath, file.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
            }
            return files;
        }

        public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null) {
            return fieldParameters.Select(s => new DataSourceParameter {
                Name = s.Key,
                Value = s.Value
            }).ToList();
        }

        public override List<ParameterWithLocalization> GetDataSetParameters() {
            return new List<ParameterWithLocalization>();
        }

        public abstract Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters);
        public abstract Task<Dictionary<string, (string, QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters, List<string> files, int columnIndex, Dictionary<string, QueryFieldData> queryFieldDataDict = default);
        public abstract Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName);
        public virtual async Task<QueryResultStreaming> GetPackageQueryDataStreamedAsync(IEnumerable<IParameter> parameters, CancellationToken cToken = default) {
            var packageHeaders = await GetPackageQueryFieldData(parameters);
            IFileDataSource thisAsFileSource = this;
            var files = GetFilesInfoInPath(GetFilePath(parameters)).Keys.ToArray();
            // A lone file with no mask is streamed as the subclass returns it, with no header
            // remapping and no file-name column.
            if (files.Length == 1 && !parameters.ContainsMask()) {
                return await thisAsFileSource.GetQueryResultStreamedAsync(parameters, files[0], cToken);
            }
            // Each entry holds the path, that file's column names and its streamed result. The
            // files are read one after another in the order returned.
            var filesQueryResults = new (string, List<string>, QueryResultStreaming)[files.Length];
            for (var fIndex = 0; fIndex < files.Length; fIndex++) {
                var fileName = files[fIndex];
                filesQueryResults[fIndex] = (
                    fileName,
                    await thisAsFileSource.GetNameColumnFromFile(parameters, fileName),
                    await thisAsFileSource.GetQueryResultStreamedAsync(parameters, fileName, cToken)
                );
            }
            // Gives each package header its position in the merged row. For example, [FileName, A,
            // B] becomes FileName→0, A→1, B→2.
            var packageHeadernameToNewRowColumnIndex = packageHeaders.Keys.Select((k, i) => (k, i)).ToDictionary(p => p.k, p => p.i);
            var packageRowsStreaming = CollectionsExtensions.Concatenate(filesQueryResults)
                .SelectMany((pair, i) => {
                    var rowHeaders = pair.Item2;

                    // Skip(1) drops each file's own header row, because one combined header row is
                    // prepended below. The mapping is lazy, so the errors below surface only when
                    // rows are enumerated.
                    return pair.Item3.RowsDataStreaming.Skip(1).Select<object[], string[]>((row, rowIndex) => {
                        // Each data row must have exactly as many cells as the file has column
                        // names.
                        if (row.Length != rowHeaders.Count) {
                            throw new FileParsingException((string)Localizer["FileColumnsAndRowsLengthNotEqual"], (string)Localizer["FileColumnsAndRowsLengthNotEqualResolving"]);
                        }
                        var newRow = new string[packageHeaders.Keys.Count];
                        var fileName = pair.Item1;
                        // Slot 0 receives the file-name part, so "C:\in\a.csv" gives "a.csv".
                        // Package columns the file lacks stay null, and a file header missing from
                        // the package throws KeyNotFoundException.
                        newRow[0] = fileName[(fileName.LastIndexOf('\\') + 1)..];
                        for (var i = 0; i < row.Length; i++) {
                            newRow[packageHeadernameToNewRowColumnIndex[rowHeaders[i]]] = row[i].ToString();
                        }
                        return newRow;
                    });
                });
            var packageData = new QueryResultStreaming(
                fieldData: packageHeaders.Values.ToArray(),
                rowsDataStreaming: new[] { packageHeadernameToNewRowColumnIndex.Keys.ToArray() }.Concat(packageRowsStreaming)
            );
            // The per-file results are handed to the package via AttachDisposables, because the
            // merged rows keep reading from them lazily.
            packageData.AttachDisposables(filesQueryResults.Select(fqr => fqr.Item3));
            return packageData;
        }
        /// <summary>
        /// Rewrites queryData in place into package-header order. Row key 0 is the header row: for
        /// the first file it is replaced by the package headers. For later files it is removed when
        /// skipFirstRow is set and otherwise rebuilt like a data row.
        /// </summary>
        public virtual QueryData GetPackageQueryData (QueryData queryData, Dictionary<string, QueryFieldData> queryFieldDataDict, List<string> nameFieldFile, string filename, bool firstFile, bool skipFirstRow) {
            queryData.FieldData = queryFieldDataDict.Values.ToList();
            foreach (var key in queryData.QueryResult.Keys) {
                if (key == 0) {
                    if (firstFile) {
                        queryData.QueryResult[key] = queryFieldDataDict.Keys.ToArray();
                        continue;
                    } else if (skipFirstRow) {
                        queryData.QueryResult.Remove(key);
                        continue;
                    }
                }

                var row = new string[queryFieldDataDict.Keys.Count];
                foreach (var packageHeader in queryFieldDataDict.Keys) {
                    // если данный столбец есть в файле - то отдаём его
                    if (nameFieldFile.Contains(packageHeader)) {
                        // With headers [FileName, A, B] and file columns [B], the row becomes
                        // ["a.csv", "", value of B].
                        row[queryFieldDataDict.Keys.ToList().IndexOf(packageHeader)] = queryData.QueryResult[key][nameFieldFile.IndexOf(packageHeader)];
                    } else if (packageHeader.Equals(FILE_COLUMN_NAME)) {
                        row[queryFieldDataDict.Keys.ToList().IndexOf(packageHeader)] = filename[(filename.LastIndexOf('\\') + 1)..];
                    } else {
                        row[queryFieldDataDict.Keys.ToList().IndexOf(packageHeader)] = "";
                    }
                }
                queryData.QueryResult[key] = row;
            }
            return queryData;
        }

        public abstract Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true);


        /// <summary>
        /// Succeeds when at least one file matches the name pattern in its directory. Otherwise it
        /// returns FileNotFoundException carrying the file name. Quotes are trimmed only from
        /// shared paths, and a missing "file_name" key throws KeyNotFoundException.
        /// </summary>
        public override Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null, CancellationToken cToken = default) {
            var dirInfo = fieldParameters["file_name"];
            var isShared = false;
            if (fieldParameters.TryGetValue("is_shared", out string value)) {
                isShared = bool.Parse(value);
            }
            var path = isShared ? dirInfo.Trim('\"') : FilesService.GetTempFilePath(dirInfo);

            var directory = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);
            var any = System.IO.Directory.EnumerateFiles(directory, fileName).Any();
            return Task.FromResult(any ? new KeyValuePair<bool, Exception>(true, null) : new KeyValuePair<bool, Exception>(false, new FileNotFoundException("", fileName)));
        }

        public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters) {
            return dataSourceParameters.Select(s =>
                    new DataSourceParameterExportView {
                        Name = s.Name,
                        Value = s.Value
                    })
                .ToList();
        }

        public abstract Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename);
        public abstract Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default);
        public abstract Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, CancellationToken cToken = default);

        /// <summary>
        /// Captures the current thread's culture name, such as "en-US", as a parameter named
        /// "culture".
        /// </summary>
        protected static DataSourceParameter GetCurrentCultureParameter() {
            var thread = System.Threading.Thread.CurrentThread;
            var culture = thread.CurrentCulture;

            return new DataSourceParameter {
                Name = "culture",
                Value = culture.Name
            };
        }
    }
}
