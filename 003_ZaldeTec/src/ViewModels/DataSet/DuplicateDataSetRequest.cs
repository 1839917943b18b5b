namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Optional body of the data set duplicate request.
/// </summary>
public sealed class DuplicateDataSetRequest
{
    /// <summary>
    /// The application the copy is bound to (in place of the original in its model); none when
    /// null.
    /// </summary>
    public Guid? ApplicationId { get; set; }
}
