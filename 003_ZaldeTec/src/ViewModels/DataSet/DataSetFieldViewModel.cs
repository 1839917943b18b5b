using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A field of a data set.
/// </summary>
public class DataSetFieldViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// Id of the data set (ETL table) the field belongs to.
    /// </summary>
    public int EtlTableId { get; set; }

    /// <summary>
    /// Name of the field as shown.
    /// </summary>
    public string? ColumnName { get; set; }

    /// <summary>
    /// Name of the column in the query.
    /// </summary>
    public string? ColumnAlias { get; set; }

    public DataSetFieldType FieldType { get; set; }

    public DataSetFieldDataType DataType { get; set; }

    public bool Nullable { get; set; } = true;
}
