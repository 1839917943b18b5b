using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A column of a dataset. Stored in EtlTableFields beside SectionAccessTableField (TPH).
/// </summary>
public class DataSetField : EtlTableField
{
    [ForeignKey(nameof(EtlTableId))]
    public DataSet DataSet { get; set; }

    public DataSetFieldType FieldType { get; set; }
}
