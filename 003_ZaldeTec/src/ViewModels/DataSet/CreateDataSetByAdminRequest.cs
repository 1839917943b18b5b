namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// An administrator's request to create a data set for another user (POST of the admin data set
/// API, also built from the external admin request). Maps onto the DataSet entity by name; the
/// service stamps fields and transformations with the acting user.
/// </summary>
public sealed class CreateDataSetByAdminRequest
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int DataSourceId { get; set; }

    /// <summary>
    /// Data set parameters by name, stored as the data set's parameter rows.
    /// </summary>
    public Dictionary<string, string> Params { get; set; }

    public DataSetField_ByAdminRequest[] Fields { get; set; }

    public DataSetTransformation_ByAdminRequest[] Transformations { get; set; }

    public Guid? ApplicationId { get; set; }

    /// <summary>
    /// Start the ETL transfer right after creation.
    /// </summary>
    public bool EtlTransferStart { get; set; }

    /// <summary>
    /// Start the transfer even if one is already running.
    /// </summary>
    public bool ForceTransferStart { get; set; }

    /// <summary>
    /// Lowercase as the callers set it; AutoMapper matches it to DataSet.IsDirect regardless of
    /// case.
    /// </summary>
    public bool isDirect { get; set; }
}
