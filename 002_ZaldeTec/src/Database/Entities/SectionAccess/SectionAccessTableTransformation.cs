/*
 * An EtlTableTransformation tied to its owning SectionAccessTable by the inherited EtlTableId
 * foreign key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities.SectionAccess;

public sealed class SectionAccessTableTransformation : EtlTableTransformation
{
    [ForeignKey(nameof(EtlTableId))]
    public SectionAccessTable? SectionAccessTable { get; set; }
}
