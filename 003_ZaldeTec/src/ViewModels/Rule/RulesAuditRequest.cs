using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// Request of the access audit matrix: PageNumber and PageSize page the subjects (rows),
/// HorizontalPageNumber and HorizontalPageSize page the resources (columns).
/// </summary>
public sealed record RulesAuditRequest : IQueryPaging
{
    public int? PageNumber { get; init; }

    public int? PageSize { get; init; }

    public int? HorizontalPageNumber { get; init; }

    public int? HorizontalPageSize { get; init; }

    public required RulesAuditFilter Filters { get; init; }
}

/// <summary>
/// The resource type and subject type are read from their Equal values; the names filter the
/// resources and the subjects.
/// </summary>
public sealed record RulesAuditFilter
{
    public required PropertyFilter<ResourceType> ResourceType { get; init; }

    public required PropertyFilter<AuditSubjectType> SubjectType { get; init; }

    public StringFilter? ResourceName { get; init; }

    public StringFilter? SubjectName { get; init; }
}
