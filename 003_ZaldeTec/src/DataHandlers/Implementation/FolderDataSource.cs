/*
 * Defines a data source that takes only a directory path. It can list the files at the top of that
 * directory and check that the directory exists, while queries on a stored data source are passed
 * to the default data-warehouse handler. Every method that would parse file content throws
 * NotSupportedException.
 */
using System.Globalization;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed class FolderDataSource : AbstractFileHandler
    {
        public override Core.Enums.DataSourceType Type => Core.Enums.DataSourceType.Folder;

        /// <summary>
        /// The DWH category fits GetDataSourceQueryResult, which reads through the data warehouse
        /// rather than from the files.
        /// </summary>
        public override Core.Enums.DataSourceCategory DataSourceCategory => Core.Enums.DataSourceCategory.DWH;

        public override List<ParameterWithLocalization> GetDataSourceParameters()
        {
            return [
                new ParameterWithLocalization
                {
                    Name = "file_name",
                    LocalizedName = Localizer["FilePath"],
                    Type = "file",
                    Required = true
                }];
        }

        /// <summary>
        /// There are no per-file choices such as sheet names, so a success result with an empty
        /// dictionary is returned without touching the file.
        /// </summary>
        public override Task<Core.Operations.IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true)
        {
            return Task.FromResult<Core.Operations.IOperationResult<Dictionary<string, List<string>>>>(Core.Operations.OperationResult.Success(new Dictionary<string, List<string>>()));
        }

        /// <summary>
        /// Lists only the top level of the directory. Keys are file paths as returned by
        /// Directory.GetFiles, and values are each file's last write time in UTC, formatted with
        /// the invariant culture so the text does not depend on the server's culture. Surrounding
        /// double quotes are trimmed and every '#' becomes '?' before the lookup.
        /// </summary>
        public override Dictionary<string, string> GetFilesInfoInPath(string path)
        {
            Dictionary<string, string> files = [];
            path = path.Trim('\"');
            path = path.Contains('#') ? path.Replace('#', '?') : path;
            foreach (var file in Directory.GetFiles(path))
            {
                FileInfo fileInfo = new(file);
                files.Add(file, fileInfo.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
            }
            return files;
        }
        /// <summary>
        /// When fieldParameters is null, it is rebuilt from previousParameters, so one of the two
        /// must be supplied and the stored set must not repeat a name or ToDictionary throws. A
        /// missing "file_name" key throws KeyNotFoundException. A missing directory is not thrown;
        /// it is reported as false with a FileNotFoundException that carries the folder as its file
        /// name.
        /// </summary>
        public override Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters, IEnumerable<Database.Entities.DataSourceParameter>? previousParameters = null, CancellationToken cToken = default)
        {
            fieldParameters ??= previousParameters!.ToDictionary(k => k.Name, v => v.Value);
            var folderName = fieldParameters["file_name"];
            var directoryExists = Directory.Exists(folderName);
            return Task.FromResult(directoryExists ? new KeyValuePair<bool, Exception>(true, null!) : new KeyValuePair<bool, Exception>(false, new FileNotFoundException("", folderName)));
        }

        /// <summary>
        /// Unlike GetDataSourceParameters, these data-set parameters carry no localized names, and
        /// file_type is declared numeric.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSetParameters()
        {
            return
                [
                    new()
                    {
                        Name = "file_name",
                        Type = "file",
                        Required = true
                    },
                    new()
                    {
                        Name = "file_type",
                        Type = "numeric",
                        Required = true
                    }
                ];
        }
        public override Task<SerializationTypes.QueryData> ExtractDataBulk(IEnumerable<Core.Interfaces.Common.IParameter> parameters, int offset, int limit, string filename)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }

        public override Task<SerializationTypes.QueryResult> GetDataSourceQueryResult(Database.Entities.DataSource dataSource, bool isDirect, QueryBuilders.QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default)
        {
            // isDirect is always passed to the warehouse handler as true, whatever the caller
            // asked for; the other arguments pass through unchanged.
            return DataHandlersService.GetDefaultDataWarehouseHandler().GetDataSourceQueryResult(dataSource, true, query, maxRows, noCache, etl, userName, cToken);
        }

        /// <summary>
        /// Folder data is only queried through GetDataSourceQueryResult with a stored data source;
        /// a call with raw parameters ends here.
        /// </summary>
        public override Task<SerializationTypes.QueryResult> GetQueryResult(IEnumerable<Core.Interfaces.Common.IParameter> parameters, QueryBuilders.QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, CancellationToken cToken = default)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }

        public override Task<List<string>> GetNameColumnFromFile(IEnumerable<Core.Interfaces.Common.IParameter> parameters, string fileName)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }

        public override Task<Dictionary<string, SerializationTypes.QueryFieldData>> GetPackageQueryFieldData(IEnumerable<Core.Interfaces.Common.IParameter> parameters)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }

        public override Task<Dictionary<string, (string, SerializationTypes.QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<Core.Interfaces.Common.IParameter> parameters, List<string> files, int columnIndex, Dictionary<string, SerializationTypes.QueryFieldData>? queryFieldDataDict = null)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }

        public override Task<SerializationTypes.QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<Core.Interfaces.Common.IParameter> parameters, string filename, CancellationToken cToken = default)
        {
            //implementation unneeded
            throw new NotSupportedException();
        }
    }
}
