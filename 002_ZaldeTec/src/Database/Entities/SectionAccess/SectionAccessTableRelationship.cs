/*
 * Links one section access table to a dataset field through one of its own fields used for
 * reduction, and records that field's ReductionFieldPosition.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.SectionAccess;

public sealed class SectionAccessTableRelationship
{
    public int Id { get; set; }
    public SectionAccessTable? SectionAccessTable { get; set; }
    public int SectionAccessTableId { get; set; }
    public DataSetField? RelatedField { get; set; }
    public int RelatedFieldId { get; set; }
    public SectionAccessTableField? ReductionField { get; set; }
    public int ReductionFieldId { get; set; }
    public ReductionFieldPosition ReductionFieldPosition { get; set; }
}
