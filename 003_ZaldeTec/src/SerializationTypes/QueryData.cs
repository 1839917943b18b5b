using ZaldeTec.SerializationTypes.GraphResults;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Data of a query result: the columns and the rows, each row the text form of its values in
/// column order, keyed by the row number. Export mode sends it as the graph data.
/// </summary>
public class QueryData : IBaseGraphData
{
    /// <summary>
    /// Longest string value kept by <see cref="TrimStringValuesByMaxLength"/>.
    /// </summary>
    public const int StringValueMaxLength = 10_000;

    public QueryData()
    {
    }

    /// <param name="rows">Expected number of rows.</param>
    /// <param name="columns">Expected number of columns.</param>
    public QueryData(int rows, int columns)
    {
        QueryResult = new Dictionary<int, string[]>(Math.Max(rows, 0));
        FieldData = new List<QueryFieldData>(Math.Max(columns, 0));
    }

    /// <summary>
    /// Columns of the result.
    /// </summary>
    public List<QueryFieldData> FieldData { get; set; } = new();

    /// <summary>
    /// Rows of the result by row number; a row holds one value per column of <see cref="FieldData"/>.
    /// </summary>
    public Dictionary<int, string[]> QueryResult { get; set; } = new();

    /// <summary>
    /// Cuts every value longer than <see cref="StringValueMaxLength"/> characters down to that
    /// length, so very long texts do not travel to the client whole.
    /// </summary>
    public void TrimStringValuesByMaxLength()
    {
        foreach (var row in QueryResult.Values)
        {
            for (var i = 0; i < row.Length; i++)
            {
                if (row[i] is { Length: > StringValueMaxLength } value)
                {
                    row[i] = value[..StringValueMaxLength];
                }
            }
        }
    }

    /// <summary>
    /// A copy that shares nothing with this one, so a cached result can be handed out and changed.
    /// </summary>
    public QueryData DeepCopy()
    {
        return new QueryData
        {
            FieldData = FieldData.Select(f => new QueryFieldData(f)).ToList(),
            QueryResult = QueryResult.ToDictionary(r => r.Key, r => (string[])r.Value.Clone())
        };
    }
}
