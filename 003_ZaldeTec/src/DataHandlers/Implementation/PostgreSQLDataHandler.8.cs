/*
 * Streams the rows of an already built query result one by one, and exports a full select of the
 * source to a CSV file, returning the source's row count.
 */
#nullable enable

using System.Runtime.CompilerServices;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.SerializationTypes;
using Dapper;
using Npgsql;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class PostgreSQLDataHandler(IServiceProvider serviceProvider)
    : AbstractDataWarehouseHandler(serviceProvider), IStorable
{
    public override async IAsyncEnumerable<List<string>> GetQueryResultStreamedAsync(
        IEnumerable<IParameter> parameters, QueryBuilder query, int? maxRows, bool noCache = false,
        bool etl = false,
        [EnumeratorCancellation] CancellationToken cToken = default)
    {
        // The whole result is loaded before the first row is yielded, so streaming here only
        // spreads out delivery, not the reading.
        var queryData = await GetQueryResult(parameters, query, maxRows, noCache, etl);

        foreach (var queryResultItem in queryData.QueryResult)
        {
            yield return queryResultItem;
        }
    }

    public override async Task<int> Export(IEnumerable<IParameter> parameters, string? fileName, int offset,
        int limit)
    {
        if (string.IsNullOrEmpty(fileName))
            throw new Exception("Не указано имя файла");

        await using var file = File.Create(FilesService.GetDataFilePath(fileName, "csv"));
        // Both the export reader and the count at the end use a fresh QueryBuilder, so they cover
        // the source as the parameters define it, without any query shaping.
        await using var reader = await ExecSelectReader(parameters, new QueryBuilder(), 0, false);

        var schemaTable = await reader.GetColumnSchemaAsync();
        // Offset and limit are applied by the exporter while it walks the reader, not by the
        // select.
        await CsvExporter.ExportReaderToCsv(reader, schemaTable, file, offset, limit, DateFormats.Npgsql);

        // The returned number is the count for the whole query, which can exceed the rows written
        // when offset or limit cut the export.
        return await GetCountRows(parameters, new QueryBuilder());
    }
}
