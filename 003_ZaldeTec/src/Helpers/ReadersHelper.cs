/*
 * Turns data readers and CSV readers into lazily enumerated rows of object or string arrays. Any
 * failure to read a database field is wrapped in a DbSerializationException that names the field's
 * position and types.
 */
using System.Data;
using CsvHelper;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.Helpers;

public static class ReadersHelper
{
    public static object GetValue(IDataReader reader, int order)
    {
        try
        {
            return reader.GetValue(order);
        }
        catch (Exception ex)
        {
            // Carries the column index, the provider's type name and the CLR field type alongside
            // the original exception.
            throw new DbSerializationException(
                fieldOrder: order,
                fieldDataTypeName: reader.GetDataTypeName(order),
                fieldType: reader.GetFieldType(order),
                innerException: ex
            );
        }
    }

    public static object[] GetValues(IDataReader reader)
    {
        var values = new object[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
            values[i] = GetValue(reader, i);
        return values;
    }

    public static IEnumerable<object[]> AsEnumerable(this IDataReader reader)
    {
        while (reader.Read())
            yield return GetValues(reader);
    }

    /// <summary>
    /// Yields one pair per result set. Each inner sequence reads the same reader, so it must be
    /// fully enumerated before the outer loop advances, because moving on calls NextResult and any
    /// unread rows are skipped.
    /// </summary>
    public static IEnumerable<(IDataReader, IEnumerable<object[]>)> AsButchEnumerable(this IDataReader reader)
    {
        do
        {
            yield return (reader, AsEnumerable(reader));
        } while (reader.NextResult());
    }

    public static IEnumerable<string[]> AsEnumerable(this CsvReader reader)
    {
        while (reader.Read())
            yield return GetRow(reader);
    }

    public static string[] GetRow(this CsvReader reader)
    {
        // Sized by the current record's field count, so rows from a ragged file may differ in
        // length.
        var row = new string[reader.Parser.Count];
        for (var i = 0; i < reader.Parser.Count; i++)
            row[i] = reader.GetField(i);
        return row;
    }
}
