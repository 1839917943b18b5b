namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A column of <see cref="DataSetPreviewResponseModel"/>: the numeric value of its
/// DataSetFieldDataType and its alias.
/// </summary>
public sealed record ColumnPreviewResponseModel(int DataType, string Column);
