namespace ZaldeTec.Database.Entities.MetaInformation;

/// <summary>
/// Метаинформация о полях типа boolean из DataSetTable
/// </summary>
public class BooleanFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    /// <summary>
    /// bool? keeps a missing value distinct from false.
    /// </summary>
    public bool? MinValue { get; set; }

    public bool? MaxValue { get; set; }
}
