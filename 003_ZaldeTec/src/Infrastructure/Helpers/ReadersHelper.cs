/*
 * Turns ADO.NET data readers and CsvHelper readers into lazily enumerated rows of object or string
 * arrays. Column reads go through GetValue, which wraps any failure in a DbSerializationException
 * carrying the column index, database type name and CLR field type. AsButchEnumerable walks
 * multiple result sets on one shared reader.
 */
using System.Collections.Generic;
using System.Data;
using CsvHelper;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ReadersHelper
{
    public static object GetValue(IDataReader reader, int order)
    {
        try
        {
            return reader.GetValue(order);
        }
        catch (System.Exception ex)
        {
            throw new DbSerializationException(
                order,
                reader.GetDataTypeName(order),
                reader.GetFieldType(order),
                ex
            );
        }
    }

    public static object[] GetValues(IDataReader reader)
    {
        var values = new object[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            values[i] = GetValue(reader, i);
        }
        return values;
    }

    public static IEnumerable<object[]> AsEnumerable(this IDataReader reader)
    {
        while (reader.Read())
        {
            yield return GetValues(reader);
        }
    }

    public static IEnumerable<(IDataReader reader, IEnumerable<object[]> enumerable)>
    AsButchEnumerable(this IDataReader reader)
    {
        do
        {
            // The same reader is yielded for every result set, and its row sequence is lazy.
            // Finish enumerating the rows before asking for the next tuple, because NextResult
            // moves that shared reader on to the next set.
            yield return (reader, reader.AsEnumerable());
        } while (reader.NextResult());
    }

    public static IEnumerable<string[]> AsEnumerable(this CsvReader reader)
    {
        while (reader.Read())
        {
            yield return reader.GetRow();
        }
    }

    public static string[] GetRow(this CsvReader reader)
    {
        // Parser.Count is the field count of the current record, so rows can differ in length.
        var row = new string[reader.Parser.Count];
        for (int i = 0; i < reader.Parser.Count; i++)
        {
            row[i] = reader.GetField(i);
        }

        return row;
    }
}
