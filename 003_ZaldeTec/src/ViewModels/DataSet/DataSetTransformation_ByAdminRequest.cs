using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A transformation of <see cref="CreateDataSetByAdminRequest"/>, applied in
/// <see cref="SortOrder"/>; maps onto DataSetTransformation by name.
/// </summary>
public sealed class DataSetTransformation_ByAdminRequest
{
    public DataSetTransformationType? TransformationType { get; set; }

    public int SortOrder { get; set; }

    public bool HasError { get; set; }

    public TransformParameters_ByAdminRequest? TransformationParams { get; set; }
}
