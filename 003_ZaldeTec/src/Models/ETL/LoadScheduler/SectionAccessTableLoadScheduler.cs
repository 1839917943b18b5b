/*
 * Load schedule for a section-access table, with the inherited EtlTableId serving as the foreign
 * key to SectionAccessTable.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Models.SectionAccess;

namespace ZaldeTec.Models.ETL.LoadScheduler;

public sealed class SectionAccessTableLoadScheduler : EtlTableLoadScheduler
{
    [ForeignKey(nameof(EtlTableId))]
    public SectionAccessTable SectionAccessTable { get; set; }
}
