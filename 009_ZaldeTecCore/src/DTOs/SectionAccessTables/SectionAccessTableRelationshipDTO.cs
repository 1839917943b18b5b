/*
 * Links a section access table to a related field and a reduction field, optionally within a data
 * set.
 */
namespace ZaldeTec.Core.DTOs.SectionAccessTables;

public sealed record SectionAccessTableRelationshipDTO
{
    public int Id { get; set; }

    public required int SectionAccessTableId { get; init; }

    public required int RelatedFieldId { get; init; }

    public required int ReductionFieldId { get; init; }

    public int? DataSetId { get; init; }
}
