using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Extensions;

public static class QueryResultStreamingExtensions
{
    /// <summary>
    /// جهش داده‌ها بدون ذخیره‌سازی
    /// </summary>
    public static QueryResultStreaming Apply(
        this QueryResultStreaming stream,
        Action<QueryResultStreaming, object[]> modifier)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(modifier);

        // بازنویسی جریان داده‌ها با حفظ هدر ستون‌ها
        var newStream = stream.RowsDataStreaming.Select(row =>
        {
            // This runs only when the returned stream is enumerated, once per row on each
            // enumeration. The array is changed in place and passed on, so no rows are buffered.
            modifier(stream, row); // جهش روی هر سطر
            return row;
        });

        // ایجاد یک شیء جدید با داده‌های جدید
        return stream.CloneWith(newStream);
    }

    private static QueryResultStreaming CloneWith(this QueryResultStreaming source, IEnumerable<object[]> newStream)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(newStream);

        // بازتولید schema (هدر و ویژگی‌ها)
        int len = source.FieldsData.Length;
        var copyFields = new QueryFieldData[len];
        // The clone gets its own array, so replacing an entry never touches the source's field
        // list.
        Array.Copy(source.FieldsData, 0, copyFields, 0, len);

        return new QueryResultStreaming(copyFields, newStream);
    }
}
