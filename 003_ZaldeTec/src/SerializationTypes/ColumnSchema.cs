namespace ZaldeTec.SerializationTypes;

/// <summary>
/// A column of a stored table: its field data and its type as the storage database names it
/// (for example "Nullable(String)"); the native type is null until read from the database.
/// </summary>
public class ColumnSchema
{
    public QueryFieldData QueryFieldData { get; set; }

    public string? NativeColumnType { get; set; }
}
