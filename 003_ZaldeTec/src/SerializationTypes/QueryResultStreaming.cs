using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Result of a query whose rows are read lazily (for example straight from an open data reader).
/// The result owns the attached resources (reader, command, connection, source results) and
/// disposes them when it is disposed.
/// </summary>
public class QueryResultStreaming : IAttachDisposables
{
    private readonly List<IDisposable> _disposables = new();
    private bool _disposed;

    public QueryResultStreaming(QueryFieldData[] fieldData, IEnumerable<object[]> rowsDataStreaming)
    {
        FieldsData = fieldData;
        RowsDataStreaming = rowsDataStreaming;
    }

    /// <summary>
    /// Columns of the result; row[i] belongs to FieldsData[i].
    /// </summary>
    public QueryFieldData[] FieldsData { get; }

    /// <summary>
    /// Rows, read as they are enumerated.
    /// </summary>
    public IEnumerable<object[]> RowsDataStreaming { get; }

    /// <summary>
    /// Returns a result with one more column, <paramref name="orderColumnName"/> (a numeric
    /// column, last), numbering the rows from <paramref name="startIndex"/> up. The new result
    /// owns this one.
    /// </summary>
    public QueryResultStreaming CreateOrdered(string orderColumnName, long startIndex = 1)
    {
        var fields = new QueryFieldData[FieldsData.Length + 1];
        Array.Copy(FieldsData, fields, FieldsData.Length);
        fields[^1] = new QueryFieldData
        {
            ColumnName = orderColumnName,
            ColumnAlias = orderColumnName,
            FieldType = DataSetFieldType.Column,
            DataType = DataSetFieldDataType.Numeric,
        };

        var rows = RowsDataStreaming.Select((row, index) =>
        {
            var numbered = new object[row.Length + 1];
            Array.Copy(row, numbered, row.Length);
            numbered[^1] = startIndex + index;
            return numbered;
        });

        var result = new QueryResultStreaming(fields, rows);
        result.AttachDisposables(this);
        return result;
    }

    public void AttachDisposables(params IDisposable[] disposables)
    {
        AttachDisposables(disposables.AsEnumerable());
    }

    public void AttachDisposables(IEnumerable<IDisposable> disposables)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _disposables.AddRange(disposables);
    }

    /// <summary>
    /// Disposes the attached resources in the order they were attached; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (var disposable in _disposables)
        {
            disposable.Dispose();
        }
        _disposables.Clear();
        GC.SuppressFinalize(this);
    }
}
