using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Result of duplicating several data sets at once: each original data set id mapped to its copy,
/// and each original field id mapped to the copied field.
/// </summary>
public sealed class BulkDuplicateDataSetsResult
{
    public IReadOnlyDictionary<int, DataSet> DataSetsMap { get; init; } = new Dictionary<int, DataSet>();

    public IReadOnlyDictionary<int, DataSetField> FieldMap { get; init; } = new Dictionary<int, DataSetField>();
}
