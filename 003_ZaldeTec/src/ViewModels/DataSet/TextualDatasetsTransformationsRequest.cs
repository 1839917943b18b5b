using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Request for a page of data sets with their textual transformations.
/// </summary>
public class TextualDatasetsTransformationsRequest : IQueryPaging
{
    public int? PageNumber { get; set; }

    public int? PageSize { get; set; }

    /// <summary>
    /// Data sets to take; all when null.
    /// </summary>
    public int[]? DataSetIds { get; set; }
}
