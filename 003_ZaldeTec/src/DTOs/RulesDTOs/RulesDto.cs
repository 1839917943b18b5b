/*
 * Data shapes for rule filtering and auditing: paged resources and paged subjects, each subject
 * listing accessed resources with their allowed operations.
 */
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

public sealed record RuleFiltersDTO(ResourceType ResourceType, List<SecurityFilter> ResourceFilter);

public sealed record RulesAuditDto
{
    public required PagedList<ResourceValue> Resources { get; init; }

    public required PagedList<SubjectValue> Subjects { get; init; }

    /// <summary>
    /// ParentName is null when no value is passed.
    /// </summary>
    public record ResourceValue(string Id, string Name, string? ParentName = null);

    public sealed record SubjectValue
    {
        public required string Id { get; init; }

        public required string Name { get; init; }

        /// <summary>
        /// Unlike the other members, Accesses has a public setter, so the list can be replaced
        /// after construction.
        /// </summary>
        public required List<AccessValue> Accesses { get; set; }
    }

    public sealed record AccessValue
    {
        public required ResourceValue Resource { get; init; }

        public required IReadOnlyList<AllowOperationType> AllowOperations { get; init; }
    }
}
