namespace ZaldeTec.Core.Enums;

/// <summary>
/// The explicit values 0 to 3 match ExternalEtlTableType.
/// </summary>
public enum EtlTableType
{
    Dataset = 0,
    Calendar = 1,
    SubDataset = 2,
    SubDatasetsRoot = 3,
    /// <summary>
    /// A model table built from a stored QueryString parameter; QueryDataService previews it by
    /// running that query.
    /// </summary>
    Aggregate = 4
}
