namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Body of the bulk data set delete request.
/// </summary>
public sealed class BulkDeleteDataSetsRequest
{
    /// <summary>
    /// The data sets to delete; every one must be deletable by the caller.
    /// </summary>
    public int[] DataSetIds { get; set; }
}
