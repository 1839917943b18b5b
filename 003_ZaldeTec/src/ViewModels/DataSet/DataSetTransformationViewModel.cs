using ZaldeTec.Database.Models;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A transformation of a data set, applied in <see cref="SortOrder"/>.
/// </summary>
public class DataSetTransformationViewModel
{
    public DataSetTransformationType? TransformationType { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// Set when the transformation could not be applied.
    /// </summary>
    public bool HasError { get; set; }

    public TransformParameters? TransformationParams { get; set; }
}
