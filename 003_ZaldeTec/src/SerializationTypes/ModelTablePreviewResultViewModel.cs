namespace ZaldeTec.SerializationTypes;

// Written from its caller, GET api/v0/model-table-preview (DataSetsApiController.Preview.cs, and the older
// DataSetsApiController.6.cs of ApiControllers): these answer types exist in no file of the repository.
// Members are those the callers set; the shape follows the answer example of the action's remarks.

/// <summary>
/// The answer of GET model-table-preview: the data set's summary and, unless every field is omitted for
/// the user, its rows.
/// </summary>
public sealed class ModelTablePreviewResultViewModel
{
    /// <summary>
    /// Null when every field of the data set is omitted for the user.
    /// </summary>
    public Preview Preview { get; set; }

    public DataSetPreview Dataset { get; set; }
}

/// <summary>
/// The summary of the previewed data set.
/// </summary>
public sealed class DataSetPreview
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string DataSourceName { get; set; }

    /// <summary>
    /// DateEnd of the data set's latest finished transfer job; null without one.
    /// </summary>
    public DateTime? LastSuccessReload { get; set; }

    public string Description { get; set; }
}

/// <summary>
/// The rows of the preview: Headers holds the data set field ids in the column order of the rows.
/// </summary>
public sealed class Preview
{
    public List<int> Headers { get; set; }

    /// <summary>
    /// One array a row, one value a column of <see cref="Headers"/>, as text.
    /// </summary>
    public List<string[]> Data { get; set; }
}
