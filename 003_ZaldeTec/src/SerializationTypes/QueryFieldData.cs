using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Description of one column of a query result.
/// </summary>
public class QueryFieldData
{
    public QueryFieldData()
    {
    }

    /// <summary>
    /// Copies every value of <paramref name="source"/>.
    /// </summary>
    public QueryFieldData(QueryFieldData source)
    {
        ColumnName = source.ColumnName;
        ColumnAlias = source.ColumnAlias;
        FieldType = source.FieldType;
        DataType = source.DataType;
        Nullable = source.Nullable;
        Min = source.Min;
        Max = source.Max;
    }

    /// <summary>
    /// Name of the column.
    /// </summary>
    public string ColumnName { get; set; }

    /// <summary>
    /// Alias of the column in the query; rows are matched to fields by it.
    /// </summary>
    public string ColumnAlias { get; set; }

    public DataSetFieldType FieldType { get; set; }

    public DataSetFieldDataType DataType { get; set; }

    /// <summary>
    /// Whether the column may hold nulls.
    /// </summary>
    public bool Nullable { get; set; } = true;

    /// <summary>
    /// Smallest value of a numeric column, when gathered.
    /// </summary>
    public long? Min { get; set; }

    /// <summary>
    /// Largest value of a numeric column, or the longest text of a text column, when gathered.
    /// </summary>
    public long? Max { get; set; }
}
