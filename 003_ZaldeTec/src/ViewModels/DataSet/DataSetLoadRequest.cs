namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Request to load a data set into the data warehouse.
/// </summary>
public class DataSetLoadRequest
{
    /// <summary>
    /// Reload all data, not only what changed since the last load.
    /// </summary>
    public bool forceReload { get; set; }
}
