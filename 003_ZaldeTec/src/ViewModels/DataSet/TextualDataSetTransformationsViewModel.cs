namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A data set with the query that selects its rows and the names of its textual transformations.
/// </summary>
public class TextualDataSetTransformationsViewModel
{
    public int DataSetId { get; set; }

    public string? DataSetName { get; set; }

    /// <summary>
    /// SELECT of the data set's columns; empty when the data set has none.
    /// </summary>
    public string? SelectDataSetRawQuery { get; set; }

    /// <summary>
    /// Names of the data set's textual transformations.
    /// </summary>
    public List<string>? TextualTransformations { get; set; }
}
