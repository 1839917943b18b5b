/*
 * Schedule for a section-access table, using the inherited EtlTableId as the foreign key to that
 * table.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Database.Entities.ETL.LoadScheduler;


public sealed class SectionAccessTableLoadScheduler : EtlTableLoadScheduler
{
    [ForeignKey(nameof(EtlTableLoadScheduler.EtlTableId))]
    public SectionAccessTable SectionAccessTable { get; set; } = null!;
}
