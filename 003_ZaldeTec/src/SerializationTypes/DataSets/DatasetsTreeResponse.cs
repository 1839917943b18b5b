namespace ZaldeTec.SerializationTypes.DataSets;

/// <summary>
/// The answer of GET datasets-tree: the data sources with the data sets the caller may read.
/// </summary>
public sealed class DatasetsTreeResponse
{
    public List<DataSourceTree> DataSources { get; set; }
}

/// <summary>
/// A data source of the tree; DataSourceType and Category are the enum member names.
/// </summary>
public sealed class DataSourceTree
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public string DataSourceType { get; set; }

    public string Category { get; set; }

    public List<DataSetTree> DataSets { get; set; }
}

/// <summary>
/// A data set of the tree. IsLoaded is true for a direct set or one with a finished transfer job.
/// </summary>
public sealed class DataSetTree
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public bool IsLoaded { get; set; }

    public bool IsDirect { get; set; }
}
