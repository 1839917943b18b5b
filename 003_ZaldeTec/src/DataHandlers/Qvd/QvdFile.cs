using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace ZaldeTec.QVD;

/// <summary>
/// Reads QVD files (the table format of QlikView/Qlik Sense): an XML header (QvdTableHeader),
/// then one symbol table per field, then the bit-packed index table with one record per row.
/// </summary>
public static class QvdFile
{
    private static readonly byte[] HeaderEnd = Encoding.ASCII.GetBytes("</QvdTableHeader>");

    /// <summary>
    /// Reads only the header: table name, record count and the fields in file order.
    /// </summary>
    public static async Task<QvdSchema> ReadSchemaAsync(string path, CancellationToken cToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        var (header, _) = await ReadHeaderAsync(stream, cToken);
        return header.Schema;
    }

    /// <summary>
    /// Reads the header and the symbol tables; rows are read from the index table on demand.
    /// </summary>
    public static async Task<QvdReader> OpenAsync(string path, CancellationToken cToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        var (header, dataStart) = await ReadHeaderAsync(stream, cToken);

        var symbols = new object?[header.Fields.Count][];
        for (var i = 0; i < header.Fields.Count; i++)
        {
            var field = header.Fields[i];
            var buffer = new byte[field.Length];
            stream.Position = dataStart + field.Offset;
            await stream.ReadExactlyAsync(buffer, cToken);
            symbols[i] = ReadSymbols(buffer, field.NoOfSymbols);
        }

        return new QvdReader(path, header, dataStart, symbols);
    }

    private static async Task<(QvdHeader header, long dataStart)> ReadHeaderAsync(Stream stream, CancellationToken cToken)
    {
        // The header is read in blocks until its end tag; the data follows the tag, "\r\n" and a
        // zero byte.
        var headerBytes = new MemoryStream();
        var block = new byte[64 * 1024];
        int endIndex;
        while (true)
        {
            var read = await stream.ReadAsync(block, cToken);
            if (read == 0)
                throw new InvalidDataException("The file has no QVD header.");
            headerBytes.Write(block, 0, read);
            endIndex = headerBytes.GetBuffer().AsSpan(0, (int)headerBytes.Length).IndexOf(HeaderEnd);
            if (endIndex >= 0)
                break;
        }

        var all = headerBytes.GetBuffer().AsSpan(0, (int)headerBytes.Length);
        long dataStart = endIndex + HeaderEnd.Length;
        while (dataStart < all.Length && all[(int)dataStart] is (byte)'\r' or (byte)'\n')
            dataStart++;
        if (dataStart < all.Length && all[(int)dataStart] == 0)
            dataStart++;

        var xml = XElement.Parse(Encoding.UTF8.GetString(all[..(endIndex + HeaderEnd.Length)]).TrimStart('\uFEFF'));
        return (QvdHeader.Parse(xml), dataStart);
    }

    private static object?[] ReadSymbols(byte[] buffer, int count)
    {
        var symbols = new object?[count];
        var position = 0;
        for (var i = 0; i < count && position < buffer.Length; i++)
        {
            var type = buffer[position++];
            switch (type)
            {
                case 1: // integer
                    symbols[i] = BitConverter.ToInt32(buffer, position);
                    position += 4;
                    break;
                case 2: // double
                    symbols[i] = BitConverter.ToDouble(buffer, position);
                    position += 8;
                    break;
                case 4: // string
                    symbols[i] = ReadString(buffer, ref position);
                    break;
                case 5: // integer with its text: the text is what the table shows
                    position += 4;
                    symbols[i] = ReadString(buffer, ref position);
                    break;
                case 6: // double with its text
                    position += 8;
                    symbols[i] = ReadString(buffer, ref position);
                    break;
                default:
                    throw new InvalidDataException($"Unknown QVD symbol type {type}.");
            }
        }

        return symbols;
    }

    private static string ReadString(byte[] buffer, ref int position)
    {
        var end = Array.IndexOf(buffer, (byte)0, position);
        if (end < 0)
            end = buffer.Length;
        var text = Encoding.UTF8.GetString(buffer, position, end - position);
        position = end + 1;
        return text;
    }
}

/// <summary>
/// The columns of a QVD table, in file order.
/// </summary>
public sealed class QvdSchema
{
    public QvdSchema(string tableName, int recordCount, IReadOnlyList<QvdColumn> columns)
    {
        TableName = tableName;
        RecordCount = recordCount;
        Columns = columns;
    }

    public string TableName { get; }

    public int RecordCount { get; }

    public IReadOnlyList<QvdColumn> Columns { get; }
}

public sealed record QvdColumn(string Name);

/// <summary>
/// Rows to read: skip Offset rows, then at most Limit rows (all when null).
/// </summary>
public sealed record QvdReadOptions(int Offset, int? Limit);

/// <summary>
/// An opened QVD file: its schema and symbol tables; each ReadRows call reads the index table
/// from the file again.
/// </summary>
public sealed class QvdReader
{
    private readonly string _path;
    private readonly QvdHeader _header;
    private readonly long _dataStart;
    private readonly object?[][] _symbols;

    internal QvdReader(string path, QvdHeader header, long dataStart, object?[][] symbols)
    {
        _path = path;
        _header = header;
        _dataStart = dataStart;
        _symbols = symbols;
    }

    public QvdSchema Schema => _header.Schema;

    /// <summary>
    /// Values of each row in column order: int, double or string; null where the row has no value.
    /// </summary>
    public IEnumerable<object?[]> ReadRows(QvdReadOptions options, CancellationToken cToken = default)
    {
        var recordSize = _header.RecordByteSize;
        var first = Math.Max(options.Offset, 0);
        var last = options.Limit is { } limit ? Math.Min(_header.NoOfRecords, (long)first + limit) : _header.NoOfRecords;
        if (first >= last)
            yield break;

        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        stream.Position = _dataStart + _header.IndexOffset + (long)first * recordSize;
        var record = new byte[recordSize];
        var fields = _header.Fields;

        for (var row = first; row < last; row++)
        {
            cToken.ThrowIfCancellationRequested();
            stream.ReadExactly(record);

            var values = new object?[fields.Count];
            for (var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                var index = ReadBits(record, field.BitOffset, field.BitWidth) + field.Bias;
                // A field with one symbol takes no bits; a negative index (bias -2) is null.
                values[i] = index >= 0 && index < _symbols[i].Length ? _symbols[i][index] : null;
            }

            yield return values;
        }
    }

    /// <summary>
    /// The record is a little-endian bit string; a field's index is BitWidth bits from BitOffset.
    /// </summary>
    private static int ReadBits(byte[] record, int bitOffset, int bitWidth)
    {
        var value = 0;
        for (var bit = 0; bit < bitWidth; bit++)
        {
            var position = bitOffset + bit;
            if ((record[position >> 3] >> (position & 7) & 1) != 0)
                value |= 1 << bit;
        }

        return value;
    }
}

internal sealed class QvdHeader
{
    public required QvdSchema Schema { get; init; }
    public required IReadOnlyList<QvdFieldHeader> Fields { get; init; }
    public int NoOfRecords { get; init; }
    public int RecordByteSize { get; init; }
    public long IndexOffset { get; init; }

    public static QvdHeader Parse(XElement root)
    {
        var fields = root.Element("Fields")?.Elements("QvdFieldHeader").Select(field => new QvdFieldHeader
        {
            Name = (string?)field.Element("FieldName") ?? string.Empty,
            BitOffset = Int(field, "BitOffset"),
            BitWidth = Int(field, "BitWidth"),
            Bias = Int(field, "Bias"),
            NoOfSymbols = Int(field, "NoOfSymbols"),
            Offset = Long(field, "Offset"),
            Length = Int(field, "Length")
        }).ToList() ?? [];

        var recordCount = Int(root, "NoOfRecords");
        return new QvdHeader
        {
            Fields = fields,
            NoOfRecords = recordCount,
            RecordByteSize = Int(root, "RecordByteSize"),
            IndexOffset = Long(root, "Offset"),
            Schema = new QvdSchema((string?)root.Element("TableName") ?? string.Empty, recordCount,
                fields.Select(field => new QvdColumn(field.Name)).ToList())
        };
    }

    private static int Int(XElement element, string name) =>
        int.Parse(element.Element(name)?.Value ?? "0", CultureInfo.InvariantCulture);

    private static long Long(XElement element, string name) =>
        long.Parse(element.Element(name)?.Value ?? "0", CultureInfo.InvariantCulture);
}

internal sealed class QvdFieldHeader
{
    public required string Name { get; init; }
    public int BitOffset { get; init; }
    public int BitWidth { get; init; }
    public int Bias { get; init; }
    public int NoOfSymbols { get; init; }
    public long Offset { get; init; }
    public int Length { get; init; }
}
