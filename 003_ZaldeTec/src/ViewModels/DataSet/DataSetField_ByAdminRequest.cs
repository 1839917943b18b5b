using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A field of <see cref="CreateDataSetByAdminRequest"/>; maps onto DataSetField by name.
/// </summary>
public sealed class DataSetField_ByAdminRequest
{
    public DataSetFieldDataType DataType { get; set; }

    public string ColumnName { get; set; }

    public string ColumnAlias { get; set; }

    public DataSetFieldType FieldType { get; set; }
}
