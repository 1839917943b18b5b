namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Preview of a data set: its columns, and its first rows keyed by column alias.
/// </summary>
public sealed record DataSetPreviewResponseModel(ColumnPreviewResponseModel[] Columns, List<Dictionary<string, string>> Rows);
