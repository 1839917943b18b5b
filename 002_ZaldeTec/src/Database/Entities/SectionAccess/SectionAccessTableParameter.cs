/*
 * An EtlTableParameter that re-declares its SectionAccessTable navigation with new, keyed by
 * EtlTableId.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities.SectionAccess;

public class SectionAccessTableParameter : EtlTableParameter
{
    [ForeignKey(nameof(EtlTableId))]
    public new SectionAccessTable? SectionAccessTable { get; set; }
}
