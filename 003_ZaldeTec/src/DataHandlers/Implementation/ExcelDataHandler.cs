/*
 * Reads xls and xlsx workbooks through ExcelDataReader and exposes one sheet as string-only
 * tabular data whose columns are named by spreadsheet letters (A, B, C...). Sheets are found by
 * walking the reader's result sets with NextResult and comparing each sheet Name with the
 * sheet_name parameter. The exception is a file_name value holding '*' or '#', where the sheet the
 * reader starts on is used. ExtractDataBulk is the shared paging reader: GetNameColumnFromFile and
 * the package field-data methods call it with offset 0 and limit 1 to take the first row as header
 * names. Every file open goes through CreateExcelReader, so parser failures surface as a localized
 * FileParsingException.
 */
using System.Data;
using System.Text;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

using ExcelDataReader;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed class ExcelDataHandler : AbstractFileHandler
    {
        /// <summary>
        /// Key of the parameter naming the target sheet. It is used by the parameter definition, by
        /// the sheet-name list from GetFileParameters and by every lookup, so changing it changes
        /// which stored parameters are matched.
        /// </summary>
        private const string SHEET_NAME_PARAMETER_NAME = "sheet_name";
        /// <summary>
        /// Key and column name of the extra leading field that GetPackageQueryFieldData(parameters)
        /// seeds before any sheet headers. A header with this same text therefore finds the key
        /// taken and gets no letter of its own.
        /// </summary>
        private const string FILE_COLUMN_NAME = "FileName";

        /// <summary>
        /// Extensions are listed without the leading dot. Both formats go through the same
        /// ExcelReaderFactory.CreateReader call, which detects the format from the stream content.
        /// </summary>
        public override string[] FileExtensions => ["xls", "xlsx"];

        public override DataSourceType Type => DataSourceType.Excel;

        /// <summary>
        /// Defines three required parameters: the workbook path, the sheet to read and a shared
        /// flag. The labels come from the localizer, while the Name values are the keys the other
        /// methods search for.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSourceParameters()
        {
            return [
                new ParameterWithLocalization
                {
                    Name = "file_name",
                    LocalizedName = Localizer["FilePath"],
                    Type = "file",
                    Required = true
                },
                new ParameterWithLocalization
                {
                    Name = SHEET_NAME_PARAMETER_NAME,
                    LocalizedName = Localizer["SheetName"],
                    Type = "text",
                    Required = true
                },
                new ParameterWithLocalization
                {
                    Name = "is_shared",
                    LocalizedName = Localizer["IsShared"],
                    Type = "checkbox",
                    Required = true
                }];
        }

        /// <summary>
        /// Only the data source's stored parameters are used, and isDirect and userName are not
        /// passed on, so this gives the same result as calling GetQueryResult with those
        /// parameters.
        /// </summary>
        public override Task<QueryResult> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default)
        {
            return GetQueryResult(dataSource.Parameters, query, maxRows, noCache, etl, cToken);
        }

        /// <summary>
        /// Loads the named sheet into memory: one field per reader column, then rows keyed 0, 1,
        /// 2... as string arrays. If no sheet has the requested name, the result comes back with no
        /// fields and no rows.
        /// </summary>
        public override async Task<QueryResult> GetQueryResult(IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, CancellationToken cToken = default)
        {
            // First throws InvalidOperationException when there is no sheet_name parameter; this
            // path has no fallback sheet.
            var sheetName = parameters.First(f => f.Name == SHEET_NAME_PARAMETER_NAME).Value;
            var filePath = GetFilePath(parameters);

            var queryResult = new QueryResult(new QueryData
            {
                FieldData = [],
                QueryResult = []
            }, null);

            // Registers the code-page encodings the reader needs for legacy .xls content, which
            // .NET Core does not provide by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Opened read-only with FileShare.Read so other readers can hold the workbook at the
            // same time. The reader's using block ends first, and await using then disposes the
            // stream.
            await using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (var reader = this.CreateExcelReader(stream, filePath))
            {
                // The do/while checks the sheet the reader starts on before calling NextResult, so
                // the first sheet is compared too. The loop keeps walking the remaining sheets
                // even after a match.
                do
                {
                    if (reader.Name == sheetName)
                    {
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // Column names are 1-based letters, so reader column 0 becomes "A" and
                            // column 26 becomes "AA".
                            var columnName = this.GetExcelColumnName(i + 1);
                            var queryFieldData = new QueryFieldData
                            {
                                ColumnName = columnName,
                                ColumnAlias = columnName,
                                FieldType = DataSetFieldType.Column,
                                DataType = DataSetFieldDataType.String
                            };
                            queryResult.QueryData.FieldData.Add(queryFieldData);
                        }

                        var count = 0;
                        // With maxRows = 2, rows are stored under keys 0 and 1 and the loop stops
                        // once count reaches 2. A null maxRows reads the whole sheet.
                        while (reader.Read() && (!maxRows.HasValue || count < maxRows))
                        {
                            var row = new List<string>();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                // Empty cells come back as null and are stored as empty strings.
                                // Other values keep their ToString form, so numbers and dates
                                // follow the current culture's formatting.
                                var value = (reader.GetValue(i) ?? "").ToString()!;
                                row.Add(value);
                            }
                            // The row counter doubles as the dictionary key, so keys run
                            // consecutively from 0 in sheet order.
                            queryResult.QueryData.QueryResult.Add(count, [.. row]);
                            count++;
                        }
                    }
                }
                while (reader.NextResult());

                return queryResult;
            }
        }

        /// <summary>
        /// Copies every incoming field into a DataSourceParameter except any "culture" entry, then
        /// appends the value from GetCurrentCultureParameter. The stored culture is therefore that
        /// one and never the caller's.
        /// </summary>
        public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null)
        {
            var parameters = fieldParameters
                .Where(p => p.Key != "culture")
                .Select(p => new DataSourceParameter
                {
                    Name = p.Key,
                    Value = p.Value
                })
                .ToList();

            parameters.Add(GetCurrentCultureParameter());

            return parameters;
        }

        /// <summary>
        /// Offers the workbook's sheet names as the choices for sheet_name. The work runs
        /// synchronously and is wrapped in a completed task.
        /// </summary>
        public override Task<IOperationResult<Dictionary<string, List<string>>>> GetFileParameters(string fileName, bool fromTempFolder = true)
        {
            return Task.FromResult<IOperationResult<Dictionary<string, List<string>>>>(OperationResult.Success(new Dictionary<string, List<string>>()
            {
                { SHEET_NAME_PARAMETER_NAME, this.GetSheetNamesFromFile(fileName, fromTempFolder) }
            }));
        }

        private List<string> GetSheetNamesFromFile(string fileName, bool fromTempFolder = true)
        {
            // A temp-folder name is resolved through FilesService. Otherwise double quotes are
            // stripped so that a quoted path can be opened.
            var filePath = fromTempFolder ? FilesService.GetTempFilePath(fileName) : fileName.Replace("\"", string.Empty);
            List<string> sheetNames = [];

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using var reader = this.CreateExcelReader(stream, filePath);
                // Collects each sheet's Name in the order NextResult visits the sheets.
                do
                {
                    sheetNames.Add(reader.Name);
                }
                while (reader.NextResult());
                return sheetNames;
            }
        }

        /// <summary>
        /// Returns a result that keeps the open stream and reader, handed over through
        /// AttachDisposables, so both stay open after this method returns. Any exception before
        /// that hand-over disposes both and rethrows.
        /// </summary>
        public override Task<QueryResultStreaming> GetQueryResultStreamedAsync(IEnumerable<IParameter> parameters, string filename, CancellationToken cToken = default)
        {
            // Basic validations.
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException($"'{nameof(filename)}' cannot be null or whitespace.", nameof(filename));
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            FileStream? stream = null;
            IExcelDataReader? reader = null;
            try
            {
                // Open disposable instances.
                stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                reader = this.CreateExcelReader(stream, filename);

                // For masked reading, the current sheet of the file is read
                // and the sheet name parameter is disregarded.
                var streamedResult = FileDataSourceHelper.ContainsMask(parameters)
                    ? this.GetQueryResultStreamedForMasked(reader)
                    : this.GetQueryResultStreamedForUnmasked(reader, parameters);

                // Add disposables and return result.
                streamedResult.AttachDisposables(reader, stream);
                return Task.FromResult(streamedResult);
            }
            catch
            {
                // Disposes in reverse order of creation. Either may still be null if File.Open or
                // CreateExcelReader threw.
                reader?.Dispose();
                stream?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates the result for the ETL process when using masked names. The first
        /// readable sheet in the first file will be used as the target template. All other sheets
        /// will be ignored when reading all results.
        /// </summary>
        /// <param name="reader">Disposable Excel data reader instance to use for actual reading.</param>
        private QueryResultStreaming GetQueryResultStreamedForMasked(IExcelDataReader reader)
        {
            // The field count comes from the sheet the reader is positioned on. Each row becomes a
            // string array with nulls turned into empty strings.
            return new QueryResultStreaming(
                this.CreateDefaultFieldsData(reader.FieldCount),
                reader.AsEnumerable().Select(row => row.Select(i => (i ?? "").ToString()!).ToArray()));
        }

        /// <summary>
        /// Creates the result for the ETL process when using unmasked parameters. The target
        /// sheet name is specificed on the sheet_name parameter value.
        /// </summary>
        /// <param name="reader">Disposable Excel data reader instance to use for actual reading.</param>
        /// <param name="parameters">Parameters containing the target sheet name.</param>
        private QueryResultStreaming GetQueryResultStreamedForUnmasked(IExcelDataReader reader, IEnumerable<IParameter> parameters)
        {
            // Get sheet name and its rows.
            var sheetName = parameters.First(f => f.Name == SHEET_NAME_PARAMETER_NAME).Value;
            // Picks the rows of the first sheet whose Name equals the sheet_name value. First
            // throws InvalidOperationException when no sheet matches.
            var data = reader.AsButchEnumerable().First(batch => ((IExcelDataReader)batch.reader).Name == sheetName).enumerable;

            // Transform to streamed result.
            return new QueryResultStreaming(this.CreateDefaultFieldsData(reader.FieldCount), data);
        }

        /// <summary>
        /// Builds the collection of QueryFieldData corresponding to the expected columns
        /// in the result of each file.
        /// </summary>
        /// <param name="fieldsCount">Amount of fields to create.</param>
        /// <returns>Array of field data descriptions.</returns>
        private QueryFieldData[] CreateDefaultFieldsData(int fieldsCount)
        {
            // Entry i-1 gets the letter name for i, so fieldsCount = 3 yields A, B, C and 0 yields
            // an empty array.
            var fieldsData = new QueryFieldData[fieldsCount];
            for (var i = 1; i < fieldsCount + 1; i++)
            {
                var columnName = GetExcelColumnName(i);
                fieldsData[i - 1] = new()
                {
                    ColumnAlias = columnName,
                    ColumnName = columnName,
                    FieldType = DataSetFieldType.Column,
                    DataType = DataSetFieldDataType.String
                };
            }

            return fieldsData;
        }

        /// <summary>
        /// Reads one page of rows: offset rows are skipped and up to limit rows follow, keyed from
        /// 0 within the page. With a mask in file_name, the sheet the reader starts on is read.
        /// Otherwise only the sheet named by sheet_name is read, and an unmatched name leaves both
        /// FieldData and QueryResult empty.
        /// </summary>
        public override async Task<QueryData> ExtractDataBulk(IEnumerable<IParameter> parameters, int offset, int limit, string filename)
        {
            var queryResult = new QueryData
            {
                FieldData = [],
                QueryResult = []
            };

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            await using var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (var reader = this.CreateExcelReader(stream, filename))
            {

                // A '*' or '#' in the file_name value selects this branch, and in that case the
                // sheet_name parameter is never read.
                if (parameters.First(f => f.Name == "file_name").Value.Contains('*')
                    || parameters.First(f => f.Name == "file_name").Value.Contains('#'))
                {
                    {
                        var count = 0;
                        queryResult.FieldData = [.. this.CreateDefaultFieldsData(reader.FieldCount)];
                        // Skipping calls Read offset times without checking the result, so an
                        // offset past the end leaves nothing for the loop below. Example: offset
                        // 10 and limit 5 on a 12-row sheet store rows 11 and 12 under keys 0 and
                        // 1.
                        for (var i = 0; i < offset; i++)
                        { reader.Read(); }
                        while (reader.Read() && count < limit)
                        {
                            var row = new List<string>();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                var value = (reader.GetValue(i) ?? "").ToString()!;
                                row.Add(value);
                            }
                            queryResult.QueryResult.Add(count, [.. row]);
                            count++;
                        }
                    }
                }
                else
                {
                    var sheetName = parameters.First(f => f.Name == SHEET_NAME_PARAMETER_NAME).Value;
                    do
                    {
                        if (reader.Name == sheetName)
                        {
                            // Field data is built only once the matching sheet is found, sized
                            // from that sheet's FieldCount.
                            queryResult.FieldData = [.. this.CreateDefaultFieldsData(reader.FieldCount)];
                            for (var i = 0; i < offset; i++)
                            { reader.Read(); }
                            var count = 0;
                            while (reader.Read() && count < limit)
                            {
                                var row = new List<string>();
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    var value = (reader.GetValue(i) ?? "").ToString()!;
                                    row.Add(value);
                                }
                                queryResult.QueryResult.Add(count, [.. row]);
                                count++;
                            }
                            // Ends the do/while so that NextResult is not called for the sheets
                            // after the match.
                            break;
                        }
                    }
                    while (reader.NextResult());
                }
                return queryResult;
            }
        }


        /// <summary>
        /// Converts an Excel column number to the corresponding column name.
        /// </summary>
        /// <param name="columnNumber">The Excel column number to convert.</param>
        /// <returns>The corresponding Excel column name.</returns>
        private string GetExcelColumnName(int columnNumber)
        {
            // Uses base 26 without a zero digit: subtracting 1 before the modulo makes Z the last
            // digit. For 28, the modulo is 1, giving "B"; then (28-1)/26 = 1 gives "A", producing
            // "AB". 26 gives "Z" alone, and 0 or less returns an empty string.
            string columnName = "";
            while (columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                columnName = Convert.ToChar('A' + modulo) + columnName;
                columnNumber = (columnNumber - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Builds the field list for a set of workbook files. The FileName field comes first, then
        /// each distinct header name from the files' first rows gets the next letter, starting at
        /// A. The file names paired with each field by the overload are dropped from the returned
        /// values.
        /// </summary>
        public override async Task<Dictionary<string, QueryFieldData>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters)
        {
            // Only the keys of GetFilesInfoInPath are used, as the file list; the values are not
            // needed here.
            var filesInFolder = this.GetFilesInfoInPath(parameters.First(f => f.Name == "file_name").Value);

            var fileNames = filesInFolder.Keys.ToList();

            var initialFieldData = new Dictionary<string, QueryFieldData>() {
                {FILE_COLUMN_NAME, new QueryFieldData
                    {
                        ColumnName = FILE_COLUMN_NAME,
                        ColumnAlias = FILE_COLUMN_NAME,
                        FieldType = DataSetFieldType.Column,
                        DataType = DataSetFieldDataType.String
                    }
                }
            };

            var queryFieldDataDict = await this.GetPackageQueryFieldData(parameters, fileNames, 1, initialFieldData);
            return queryFieldDataDict.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.Item2
            );
        }

        /// <summary>
        /// For each file, ExtractDataBulk reads just the first row as headers; an empty sheet
        /// throws ExcelSheetHasNoRecordsException. NamingHelper.ResolveFieldsNamesDuplicates is
        /// applied within each file. Names are then added in file order, and a name already present
        /// keeps its earlier entry and uses no letter. Example with columnIndex 1: headers [Id,
        /// Name] then [Id, Price] give Id-&gt;A, Name-&gt;B, Price-&gt;C, each paired with the
        /// first file it appeared in.
        /// </summary>
        public override async Task<Dictionary<string, (string, QueryFieldData)>> GetPackageQueryFieldData(IEnumerable<IParameter> parameters, List<string> files, int columnIndex, Dictionary<string, QueryFieldData>? queryFieldDataDict = null)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            var queryFieldDataDictWithFileName = new Dictionary<string, (string, QueryFieldData)>();
            if (queryFieldDataDict != null)
            {
                foreach (var kvp in queryFieldDataDict)
                {
                    // Seed entries carry an empty file name because they do not come from any
                    // sheet.
                    queryFieldDataDictWithFileName.TryAdd(kvp.Key, (string.Empty, kvp.Value));
                }
            }

            var queryFieldDataList = new List<(string, string)>();
            foreach (string file in files)
            {
                // Headers for all files are collected before any letters are assigned, so an error
                // in a later file aborts the whole call with no partial result.
                var extractDataResult = await this.ExtractDataBulk(parameters, 0, 1, file);

                if (extractDataResult.QueryResult.Values.Count == 0)
                {
                    throw new ExcelSheetHasNoRecordsException();
                }

                var columnsNames = extractDataResult.QueryResult.Values.ToList()[0];
                var distinctColumnsNames = NamingHelper.ResolveFieldsNamesDuplicates(columnsNames);

                foreach (var columnName in distinctColumnsNames)
                {
                    queryFieldDataList.Add((file, columnName));
                }
            }

            foreach (var queryFieldDataTuple in queryFieldDataList)
            {
                var fileName = queryFieldDataTuple.Item1;
                var columnName = queryFieldDataTuple.Item2;

                // The letter counts positions in the merged list of distinct names, not the
                // column's position in its own sheet.
                var columnAlias = this.GetExcelColumnName(columnIndex); // Excel works Column[A, B, C] instead of Column[1, 2, 3]

                var fieldData = new QueryFieldData
                {
                    ColumnName = columnAlias,
                    ColumnAlias = columnAlias,
                    FieldType = DataSetFieldType.Column,
                    DataType = DataSetFieldDataType.String
                };
                // Only a newly added name advances columnIndex, so the letters run without gaps.
                if (queryFieldDataDictWithFileName.TryAdd(columnName, (fileName, fieldData)))
                    { columnIndex++; }
            }

            return queryFieldDataDictWithFileName;
        }

        /// <summary>
        /// Reads only the first row and returns it, passed through
        /// NamingHelper.ResolveFieldsNamesDuplicates, as the header list. A sheet with no rows
        /// throws ExcelSheetHasNoRecordsException.
        /// </summary>
        public override async Task<List<string>> GetNameColumnFromFile(IEnumerable<IParameter> parameters, string fileName)
        {
            var responseDataResult = await this.ExtractDataBulk(
                parameters,
                0,
                1,
                fileName);

            if (responseDataResult.QueryResult.Values.Count == 0)
            {
                throw new ExcelSheetHasNoRecordsException();
            }

            var columnsNames = responseDataResult.QueryResult.Values.ToList()[0];
            var distinctColumnsNames = NamingHelper.ResolveFieldsNamesDuplicates(columnsNames);

            return [.. distinctColumnsNames];
        }

        /// <summary>
        /// Only the exception types accepted by ShouldWrapFileReadingException are converted;
        /// anything else propagates unchanged.
        /// </summary>
        private IExcelDataReader CreateExcelReader(Stream stream, string filePath)
        {
            try
            {
                return ExcelReaderFactory.CreateReader(stream);
            }
            catch (Exception ex) when (ShouldWrapFileReadingException(ex))
            {
                throw this.CreateFileReadingException(filePath, ex);
            }
        }

        private FileParsingException CreateFileReadingException(string filePath, Exception innerException)
        {
            // Trailing periods and spaces are trimmed from the inner message before it goes, with
            // the path, into the localized "ExcelFileReadingError" text. The inner exception is
            // kept on the new exception.
            var detail = innerException.Message.TrimEnd('.', ' ');
            var message = Localizer["ExcelFileReadingError", filePath, detail].Value;
            var resolution = Localizer["ExcelFileReadingErrorResolving"].Value;

            return new FileParsingException(message, resolution, innerException);
        }

        /// <summary>
        /// The listed types cover unreadable content: invalid data, an early end of stream, a bad
        /// workbook header, or malformed XML inside an xlsx.
        /// </summary>
        private static bool ShouldWrapFileReadingException(Exception exception)
        {
            return exception is InvalidDataException or EndOfStreamException or ExcelDataReader.Exceptions.HeaderException or System.Xml.XmlException;
        }
    }

}
