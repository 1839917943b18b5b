namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// Access audit matrix: resources as columns, subjects as rows, each cell the allowed operations
/// of the row's subject on the column's resource.
/// </summary>
public sealed record RulesAuditResponse
{
    public int TotalResources { get; init; }

    public int TotalSubjects { get; init; }

    public List<ExtendRecordValue> Columns { get; init; } = [];

    public List<Row> Rows { get; init; } = [];
}

/// <summary>
/// One row of the audit matrix: the subject's id and name, and one cell per column.
/// </summary>
public sealed record Row
{
    public string Key { get; init; }

    public string Title { get; init; }

    public List<RecordValue> Data { get; init; } = [];
}

/// <summary>
/// A cell: the resource id (the column key) and its value.
/// </summary>
public record RecordValue(string Key, string Value);

/// <summary>
/// A column: the resource id, its name and the name of its parent (directory, data source).
/// </summary>
public sealed record ExtendRecordValue(string Key, string Value, string? Parent) : RecordValue(Key, Value);
