namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Result of creating a data set: its id and a message for the user (the changed columns, or why
/// the data could not be loaded).
/// </summary>
public class CreateDataSetResponse
{
    /// <summary>
    /// Id of the created data set; 0 when it was not created.
    /// </summary>
    public int Id { get; set; }

    public string? Message { get; set; }
}
