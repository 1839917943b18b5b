/*
 * Carries one section access table by value: a required Id, its relationship record and its list
 * of fields.
 */
using System.Collections.Generic;

namespace ZaldeTec.Core.DTOs.SectionAccessTables;

public readonly record struct SectionAccessTableDTO
{
    public required int Id { get; init; }

    public SectionAccessTableRelationshipDTO Relationship { get; init; }
    
    public IReadOnlyList<SectionAccessTableFieldDTO> Fields { get; init; }
}
