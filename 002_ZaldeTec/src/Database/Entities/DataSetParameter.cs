using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A parameter of a dataset's query. Stored in EtlTableParameters beside SectionAccessTableParameter.
/// </summary>
public class DataSetParameter : EtlTableParameter
{
    [ForeignKey(nameof(EtlTableId))]
    public DataSet DataSet { get; set; }
}
