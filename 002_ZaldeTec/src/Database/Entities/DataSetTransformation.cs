using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A transformation step of a dataset. Stored in EtlTableTransformations beside
/// SectionAccessTableTransformation.
/// </summary>
public sealed class DataSetTransformation : EtlTableTransformation
{
    [ForeignKey(nameof(EtlTableId))]
    public DataSet? DataSet { get; set; }
}
